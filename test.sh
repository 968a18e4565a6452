#!/usr/bin/env bash
# Builds the plug-in, its stand-ins and its tests, then runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Fenvaza.Bruker.slnx -nologo -v q -clp:ErrorsOnly
# libgdiplus (System.Drawing) loads the system libtiff; OpenCvSharp's native library carries its own and
# must come first, or its TIFF encoder calls into the other one.
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
LD_PRELOAD="$PWD/tests/bin/Debug/net48/libOpenCvSharpExtern.so" mono "$packages/nunit.consolerunner/3.16.3/tools/nunit3-console.exe" tests/bin/Debug/net48/Fenvaza.Bruker.Tests.dll \
    --noresult --inprocess --labels=Before --timeout=300000 "$@"
