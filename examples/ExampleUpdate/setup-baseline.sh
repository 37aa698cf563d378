#!/bin/sh
# Installs the example update's baseline through the stand-ins: "Garvovex Example Server" 1.0.0 in
# FOLDER (default /tmp/garvovex-example), registered with the Windows Installer stand-in, and its
# service GarvovexExampleService, created and running in the service control manager stand-in.
# Run after `dotnet build examples/ExampleUpdate`.
set -e
here=$(cd "$(dirname "$0")" && pwd)
stubs="$here/../../stubs"
folder=${1:-/tmp/garvovex-example}
mkdir -p "$folder/conf" "$folder/docs"
printf '[server]\nversion=1.0.0\nport=80\n' > "$folder/conf/settings.ini"
printf 'Notes of 1.0.0\n' > "$folder/docs/old-notes.txt"
mono "$stubs/WindowsInstaller/bin/Debug/net48/WindowsInstaller.exe" register '{5B0E7A51-9C1D-4E1B-9F00-E0A0E0A00001}' 'Garvovex Example Server' 1.0.0 "$folder"
mono "$stubs/ServiceControl/bin/Debug/net48/sc.exe" create GarvovexExampleService binPath= "$folder/bin/ExampleServer.exe" start= auto
mono "$stubs/ServiceControl/bin/Debug/net48/sc.exe" start GarvovexExampleService
