# Run elevated by the extension's "Install Certificate for SSL" command (Windows only).
# Makes a trusted root certificate and a server certificate for localhost, this computer and the
# LAN address, records them where the extension reads them (ssl.config and the exported root
# certificate under ProgramData\SQLWire), binds the certificate to port 17843 and reserves the
# workbench's http and https prefixes for the account. Exits non-zero on failure.
param(
    [Parameter(Mandatory = $true)][string]$Address,
    [Parameter(Mandatory = $true)][string]$Account,
    [Parameter(Mandatory = $true)][string]$AppId
)
$ErrorActionPreference = 'Stop'
try {
    $computer = $env:COMPUTERNAME
    $folder = Join-Path $env:ProgramData 'SQLWire'
    New-Item -ItemType Directory -Force -Path $folder | Out-Null

    # The root signs the server certificate and is trusted on this machine; other computers
    # import only its public part.
    $root = New-SelfSignedCertificate -Type Custom -Subject 'CN=SQLWire Local Root' `
        -KeyUsage CertSign, CRLSign, DigitalSignature -KeyAlgorithm RSA -KeyLength 2048 `
        -TextExtension @('2.5.29.19={critical}{text}ca=1&pathlength=0') `
        -CertStoreLocation 'Cert:\LocalMachine\My' -NotAfter (Get-Date).AddYears(10)
    $rootPath = Join-Path $folder 'sqlwire-root.cer'
    Export-Certificate -Cert $root -FilePath $rootPath -Force | Out-Null
    Import-Certificate -FilePath $rootPath -CertStoreLocation 'Cert:\LocalMachine\Root' | Out-Null

    $server = New-SelfSignedCertificate -Type Custom -Subject "CN=$computer" -Signer $root `
        -KeyAlgorithm RSA -KeyLength 2048 -KeyExportPolicy NonExportable `
        -TextExtension @('2.5.29.37={text}1.3.6.1.5.5.7.3.1', "2.5.29.17={text}DNS=localhost&DNS=$computer&IPAddress=$Address") `
        -CertStoreLocation 'Cert:\LocalMachine\My' -NotAfter (Get-Date).AddYears(2)

    # The root's private key is not needed once the server certificate is signed.
    Remove-Item -Path ("Cert:\LocalMachine\My\" + $root.Thumbprint) -DeleteKey

    Set-Content -Path (Join-Path $folder 'ssl.config') -Encoding UTF8 -Value @(
        "address=$Address", "computer=$computer", "thumbprint=$($server.Thumbprint)")

    $appIdText = '{' + $AppId.Trim('{', '}') + '}'
    & netsh http delete sslcert ipport=0.0.0.0:17843 | Out-Null
    & netsh http add sslcert ipport=0.0.0.0:17843 certhash=$($server.Thumbprint) appid=$appIdText | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "netsh could not bind the certificate to port 17843." }
    foreach ($url in @('http://+:17843/', 'https://+:17843/')) {
        & netsh http delete urlacl url=$url | Out-Null
        & netsh http add urlacl url=$url user="$Account" | Out-Null
        if ($LASTEXITCODE -ne 0) { throw "netsh could not reserve $url for $Account." }
    }
    exit 0
}
catch {
    Write-Error $_
    exit 1
}
