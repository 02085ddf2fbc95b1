# The outside MCP client of `Hop.exe --smoke-test <folder>` (Windows PowerShell 5.1). Run it
# beside Hop.exe: it starts Hop, waits for mcp.port, connects as "Hop CI", opens the fixture page
# and reads it, then writes mcp.passed and waits for Hop to finish its checks.
param([string]$Folder = (Join-Path $env:TEMP 'hop-smoke'))
$ErrorActionPreference = 'Stop'
# Hop takes only a fully qualified folder; a trailing backslash would escape the closing quote.
$Folder = [IO.Path]::GetFullPath($Folder).TrimEnd('\')
$portFile = Join-Path $Folder 'mcp.port'
$errorFile = Join-Path $Folder 'error.txt'
# Markers left by an earlier run would end the waits at once.
Remove-Item $portFile, (Join-Path $Folder 'mcp.passed'), $errorFile -ErrorAction SilentlyContinue
# Hop maps <folder>\fixture to https://hop-smoke.test/ in every tab; the client's page lives there.
New-Item -ItemType Directory -Force (Join-Path $Folder 'fixture') | Out-Null
Set-Content (Join-Path $Folder 'fixture\index.html') '<!doctype html><title>Hop smoke</title><h1>Hop smoke fixture</h1><button>OK</button>'
$hop = Start-Process (Join-Path $PSScriptRoot 'Hop.exe') -ArgumentList "--smoke-test `"$Folder`"" -PassThru
# Hop writes its MCP port only after its own checks, when the client may connect.
while (-not ($port = Get-Content $portFile -Raw -ErrorAction SilentlyContinue)) {
    if ($hop.HasExited) { throw "Hop exited before mcp.port: $(Get-Content $errorFile -Raw -ErrorAction SilentlyContinue)" }
    Start-Sleep -Milliseconds 200
}
$endpoint = "http://127.0.0.1:$($port.Trim())/mcp"
$script:session = $null
$script:id = 0
function Call([string]$method, $params) {
    $script:id++
    $headers = @{}
    # Every call after initialize names the session it issued.
    if ($script:session) { $headers['Mcp-Session-Id'] = $script:session }
    $body = @{ jsonrpc = '2.0'; id = $script:id; method = $method; params = $params } | ConvertTo-Json -Depth 5 -Compress
    $response = Invoke-WebRequest $endpoint -Method Post -ContentType 'application/json' -Headers $headers -Body $body -UseBasicParsing
    $reply = $response.Content | ConvertFrom-Json
    if ($reply.error -or $reply.result.isError) { throw "$method $($params.name) failed: $($response.Content)" }
    if ($response.Headers['Mcp-Session-Id']) { $script:session = "$($response.Headers['Mcp-Session-Id'])" }
}
# "Hop CI" is the only client name a smoke run approves.
Call 'initialize' @{ protocolVersion = '2025-03-26'; capabilities = @{}; clientInfo = @{ name = 'Hop CI'; version = '1.0' } }
Call 'tools/call' @{ name = 'open_url'; arguments = @{ url = 'https://hop-smoke.test/index.html' } }
Call 'tools/call' @{ name = 'read_page'; arguments = @{} }
# The session is left open: after this marker Hop checks that "Hop CI" is still connected.
Set-Content (Join-Path $Folder 'mcp.passed') 'ok'
$hop.WaitForExit()
if (Test-Path $errorFile) { throw (Get-Content $errorFile -Raw) }
"Smoke check passed; screenshots in $Folder"
