#!/usr/bin/env bash
# Builds the programs and the stand-ins and lays out a game folder (used by the start scripts):
#   $RUN/game/Launcher   the launcher and BugReport builds, their data, the win32 stand-in
#   $RUN/game/Binaries   client.config
#   $RUN/game/TPI        the third-party installer stand-in and TPI.XML
#   $RUN/patchdata       the patch server stand-in's versions (Launcher 1.0.0.2, Client 1.0.0.1 and 1.0.0.2)
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
RUN=${RUN:-$top/.run}
PATCH_PORT=${PATCH_PORT:-8080}
REPORT_PORT=${REPORT_PORT:-8081}
dotnet build -nologo -v q "$top/BugReport/BugReport.csproj" >/dev/null
dotnet build -nologo -v q "$top/stubs/game/CYREVIAGame.csproj" >/dev/null
dotnet build -nologo -v q "$top/stubs/tpi/SampleInstaller.csproj" >/dev/null

game=$RUN/game
rm -rf "$game" "$RUN/patchdata"
mkdir -p "$game/Launcher" "$game/Binaries" "$game/TPI"
cp -r "$top/Hosting/bin/Debug/net48/." "$top/BugReport/bin/Debug/net48/." "$game/Launcher/"
cc -shared -fPIC -o "$game/Launcher/libuser32.dll.so" "$top/stubs/win32/win32.c"
python3 "$top/stubs/win32/dllmap.py" "$game/Launcher/CYREVIALauncher.exe.config"
cat > "$game/Launcher/Environment.xml" <<XML
<?xml version="1.0" encoding="utf-8"?>
<Launcher>
  <EnvironmentSettings PatchURL="http://127.0.0.1:$PATCH_PORT" NotesURL="http://127.0.0.1:$PATCH_PORT/notes/{language}.html"
    CrashReportURL="http://127.0.0.1:$REPORT_PORT/report" CrashReportReporter="CYREVIA Launcher"
    LogReportEnabled="True" LogReportURL="http://127.0.0.1:$REPORT_PORT/report" LogReportReporter="CYREVIA Launcher" />
</Launcher>
XML
cat > "$game/Binaries/client.config" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<Launcher>
  <Settings Exe="Binaries\CYREVIAGame.exe" Params="-user_build_simulation -StatsGC" />
</Launcher>
XML
cp "$top/stubs/tpi/bin/Debug/net48/SampleInstaller.exe" "$top/stubs/tpi/TPI.XML" "$game/TPI/"

data=$RUN/patchdata
mkdir -p "$data/Launcher/1.0.0.2/Launcher" "$data/Client/1.0.0.1/Binaries" "$data/Client/1.0.0.1/CYREVIAGame/Content" \
  "$data/www/CYREVIAGame/Config" "$data/www/notes"
for f in CYREVIALauncher.exe BugReport.exe ICSharpCode.SharpZipLib.dll; do cp "$game/Launcher/$f" "$data/Launcher/1.0.0.2/Launcher/"; done
echo "launcher 1.0.0.2" > "$data/Launcher/1.0.0.2/Launcher/ReleaseNotes.txt"
cp "$top/stubs/game/bin/Debug/net48/CYREVIAGame.exe" "$data/Client/1.0.0.1/Binaries/"
head -c 300000 /dev/urandom > "$data/Client/1.0.0.1/CYREVIAGame/Content/Level1.upk"
echo "level 2, client 1.0.0.1" > "$data/Client/1.0.0.1/CYREVIAGame/Content/Level2.upk"
cp -r "$data/Client/1.0.0.1" "$data/Client/1.0.0.2"
echo "level 2, client 1.0.0.2" > "$data/Client/1.0.0.2/CYREVIAGame/Content/Level2.upk"
printf '[Environment]\nRegion=NA\nLogin=127.0.0.1\n' > "$data/www/CYREVIAGame/Config/EnvironmentGame_NA.ini"
for l in en-US fr-FR; do echo "<html><body>CYREVIA release notes ($l)</body></html>" > "$data/www/notes/$l.html"; done
