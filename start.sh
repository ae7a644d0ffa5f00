#!/bin/bash
# Builds everything, starts the SQL Server stand-in on 127.0.0.1:14330 (database wordreports.db,
# schema kpd_wordreports.sql), then the program under Mono, on a virtual display where there is none.
set -e
cd "$(dirname "$0")"
dotnet build WordReportGenerator.sln -v q -nologo
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 wordreports.db WordReportGenerator/src/kpd_wordreports.sql &
trap "kill $!" EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
exe=WordReportGenerator/bin/Debug/net48/WordReportGenerator.exe
if [ -n "$DISPLAY" ]; then mono $exe; else xvfb-run -a mono $exe; fi
