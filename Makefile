# make test: builds everything and runs the tests; make start: builds and starts the program (see README.md).
MONO ?= mono
XVFB ?= xvfb-run -a
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net462/xunit.console.exe
export MONO_IOMAP = all

.PHONY: build test start native

native:
	mkdir -p build
	gcc -shared -fPIC -O2 -o build/libNativeMenu.so stubs/NativeMenu/NativeMenu.c
	gcc -shared -fPIC -O2 -o build/libuser32.so stubs/User32/User32.c
	cp stubs/User32/Assembly-CSharp.dll.config build/

build: native
	dotnet build Player/Player.csproj -nologo -v q
	dotnet build stubs/Server/Server.csproj -nologo -v q

test: native
	dotnet build stubs/Server/Server.csproj -nologo -v q
	dotnet build tests/Tests.csproj -nologo -v q
	$(XVFB) $(MONO) $(XUNIT) build/Tests.dll -noshadow -xml build/results.xml; status=$$?; \
	python3 -c "import xml.etree.ElementTree as E; a=E.parse('build/results.xml').getroot().find('assembly'); print('%s passed, %s failed' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors'))))"; \
	exit $$status

# The server stand-in runs in the background while the program runs (its log: build/server.log).
start: build
	rm -f build/server.log; $(MONO) build/Server.exe >build/server.log 2>&1 & trap "kill $$!" EXIT; \
	for i in $$(seq 50); do grep -q "Server on" build/server.log && break; sleep 0.1; done; \
	$(XVFB) $(MONO) build/Player.exe
