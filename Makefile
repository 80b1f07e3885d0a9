REFS = -r:bin/Quaravel.API.dll -r:bin/plugin_input_mac.dll

all: bin/libsvmacinput.so bin/host.exe bin/tests.dll

bin/Quaravel.API.dll: stubs/Quaravel.API/API.cs
	mkdir -p bin
	mcs -target:library -out:$@ $<

bin/plugin_input_mac.dll: src/plugins/input_mac/src/plugin_input_mac.cs bin/Quaravel.API.dll
	mcs -target:library -out:$@ -r:System.Windows.Forms -r:bin/Quaravel.API.dll $<

bin/libsvmacinput.so: stubs/libsvmacinput/svmacinput.c
	mkdir -p bin
	gcc -shared -fPIC -pthread -o $@ $<

bin/host.exe: example/Host.cs bin/plugin_input_mac.dll
	mcs -out:$@ $(REFS) $<

bin/tests.dll: tests/InputMacTests.cs bin/plugin_input_mac.dll
	mcs -target:library -pkg:nunit -out:$@ $(REFS) $<

test: all
	xvfb-run -a nunit-console -nologo -noresult bin/tests.dll

run: bin/libsvmacinput.so bin/host.exe
	mono bin/host.exe

.PHONY: all test run
