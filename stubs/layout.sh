#!/usr/bin/env bash
# Lays out what the vault server has for Login (Login.loadStaticData(hash, reader),
# processUserInfo, overwriteBinFolder), after stubs/build.sh and dotnet build:
#   DIR/connstr.ocx  the settings in version 2 format; connstr, saconnstr, imppassword, storagemode,
#                    accesskeyid and accessprivatekeyid encrypted with MainLibrary.EncryptionUtils;
#                    connstr points at the SQL Server stand-in on 127.0.0.1:SQLPORT
#   DIR/root         rootdir: bin/ holds the vault stand-in (stubs/bin/thevault3cmdline.exe), blank
#                    placeholders for the vault's own libraries and .pdb files, and the project's built
#                    WelvevelDataStore, ExcryptionUtils, MainLibrary and SharpZipLib with their .pdb;
#                    resources/dpp/h.dat is the default profile that ships with MainLibrary
#   DIR/users\       userrootdir (Login appends the user name and backslash paths to it)
#   c:/temp          in the working folder (Login's logs, c:\temp\ under MONO_IOMAP=all)
# Usage: bash stubs/layout.sh DIR SQLPORT [STORAGEMODE: local (default) or amazon]
set -e
S=$(cd "$(dirname "$0")/.." && pwd)
D=$(mkdir -p "$1" && cd "$1" && pwd)
B=$S/MainLibrary/bin/Debug/net48
mkdir -p c:/temp "$D/root/bin" "$D/root/resources/dpp" "$D/users"
cp "$S/MainLibrary/resources/dpp/h.dat" "$D/root/resources/dpp/"
cp "$S/stubs/bin/thevault3cmdline.exe" "$D/root/bin/"
for f in CompressionUtils.dll CompressionUtils.pdb TheVaultLib.dll TheVaultLib.pdb Affirma.ThreeSharp.dll \
    Affirma.ThreeSharp.pdb thevault3cmdline.pdb; do
    : > "$D/root/bin/$f"
done
cp "$B"/{MainLibrary,ExcryptionUtils}.{dll,pdb} "$S"/net.welvevel/bin/Debug/net48/WelvevelDataStore.{dll,pdb} "$D/root/bin/"
cp "$B/ICSharpCode.SharpZipLib.dll" "$D/root/bin/SharpZipLib.dll"
# the .pdb that the SharpZipLib package (the version ZipBotDll.csproj takes) ships beside its dll
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}/sharpziplib/1.4.2/lib/netstandard2.0/ICSharpCode.SharpZipLib.pdb" \
    "$D/root/bin/SharpZipLib.pdb"
CONN="Data Source=127.0.0.1,$2;User ID=sa;Password=x;Initial Catalog=vault;"
mapfile -t E < <(PLAIN="$CONN"$'\n'"$CONN"$'\nx\n'"${3:-local}"$'\nAKIDVAULTSTANDIN\nvault-private-key' \
    csharp -r:"$B/MainLibrary.dll" -e 'var eu = new MainLibrary.EncryptionUtils();
        foreach (string s in Environment.GetEnvironmentVariable("PLAIN").Split((char)10)) print(eu.EncodeUrlEncodedStringB(s));')
cat > "$D/connstr.ocx" <<EOF
version=2.0
${E[0]}
$D/users\\
${E[1]}
changeme
30
127.0.0.1
127.0.0.1
vaultws
$D/root
errors@vaultservice.example
vault
${E[2]}
.
off
${E[3]}
${E[4]}
${E[5]}
vault-bucket
http://127.0.0.1/pipeline
http://127.0.0.1/return
keystore
changeme
http://127.0.0.1/vaultws/
off
off
sql server 2005
EOF
echo "$D/connstr.ocx"
