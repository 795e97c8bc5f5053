#!/usr/bin/env bash
# Sets up this Linux machine for the program and its tests: Debian's packages that are missing, and MachineGuid in
# Mono's registry (where Windows keeps it), written once from /etc/machine-id.
set -euo pipefail
missing=()
for package in mono-complete libssl-dev gcc xvfb ffmpeg; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if ((${#missing[@]})); then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi
csharp -e 'using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
    if (key.GetValue("MachineGuid") == null) key.SetValue("MachineGuid", new System.Guid("'"$(cat /etc/machine-id)"'").ToString());'
