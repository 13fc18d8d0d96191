# PC 연결 프로그램(네이티브 메시징 호스트) — 표준 입력에서 메시지(4 바이트 리틀 엔디언 길이 + UTF-8 JSON)를
# 입력이 끝날 때까지 읽고, 메시지마다 같은 틀의 JSON 답 하나를 표준 출력에 쓴다.
$OutputEncoding = [Console]::OutputEncoding = New-Object Text.UTF8Encoding $false
$stdin = [Console]::OpenStandardInput()
$stdout = [Console]::OpenStandardOutput()

function Read-Bytes([int]$count) {
    $buf = New-Object byte[] $count
    $got = 0
    while ($got -lt $count) {
        $n = $stdin.Read($buf, $got, $count - $got)
        if ($n -le 0) { return $null }
        $got += $n
    }
    return ,$buf
}

function Send-Reply($reply) {
    $bytes = [Text.Encoding]::UTF8.GetBytes(($reply | ConvertTo-Json -Compress))
    $stdout.Write([BitConverter]::GetBytes($bytes.Length), 0, 4)
    $stdout.Write($bytes, 0, $bytes.Length)
    $stdout.Flush()
}

# 설치기의 FindCodex 처럼: 설치 폴더의 bin\codex.exe 먼저, 없으면 PATH 의 codex — --version 이 "codex" 를 내야 인정
function Find-Codex {
    foreach ($c in @((Join-Path (Split-Path $PSScriptRoot) 'bin\codex.exe'), 'codex')) {
        try { if ((& $c --version 2>&1 | Out-String) -match 'codex') { return $c } } catch { }
    }
    return $null
}

while ($null -ne ($head = Read-Bytes 4)) {
    $body = Read-Bytes ([BitConverter]::ToInt32($head, 0))
    if ($null -eq $body) { break }
    $msg = [Text.Encoding]::UTF8.GetString($body) | ConvertFrom-Json
    $codex = Find-Codex
    if ($msg.prompt) {
        if (-not $codex) { Send-Reply ([ordered]@{ ok = $false; error = 'Codex not found' }); continue }
        $text = $msg.prompt | & $codex exec --skip-git-repo-check -
        if ($LASTEXITCODE -ne 0) { Send-Reply ([ordered]@{ ok = $false; error = "Codex exited with code $LASTEXITCODE" }) }
        else { Send-Reply ([ordered]@{ ok = $true; text = ($text -join "`n") }) }
    }
    else {
        $loggedIn = $false
        if ($codex) { & $codex login status *> $null; $loggedIn = $LASTEXITCODE -eq 0 }
        Send-Reply ([ordered]@{ ok = $true; codex = [bool]$codex; loggedIn = $loggedIn })
    }
}
