#!/usr/bin/env bash
# bash build.sh         builds everything (the .NET solution and the Java HtmlCompressor stand-in)
# bash build.sh test    builds, then runs all tests under Xvfb (MariaDB must be running, see README)
# bash build.sh start   builds, then starts Folder's Web in run/ (made from sample/ on first start)
# bash build.sh example builds, then runs the Privoza example in examples/PrivozaExample
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Foldersweb.slnx -v q -nologo
bash stubs/tools/htmlcompressor/build.sh
export MONO_IOMAP=all
case "${1:-}" in
  test)
    xvfb-run -a -s "-screen 0 1280x1024x24" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.exe -noshadow -parallel none -xml tests/bin/results.xml
    python3 -c "import xml.etree.ElementTree as t; a = t.parse('tests/bin/results.xml').getroot().find('assembly'); print(int(a.get('passed')), 'passed,', int(a.get('failed')) + int(a.get('errors')), 'failed')" ;;
  start)
    [ -f run/Foldersweb.json ] || { mkdir -p run; cp -r sample/. run/; sed -i "s#\"root_folder\": \".*\"#\"root_folder\": \"$PWD/run/site\"#" run/Foldersweb.json; }
    cd run && exec mono ../Foldersweb/bin/Debug/net48/Foldersweb.exe ;;
  example)
    cd examples/PrivozaExample/bin/Debug/net48 && exec mono PrivozaExample.exe ;;
esac
