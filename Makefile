# make test: builds both parts and the native stub, then runs all tests under Mono.
# make run: starts the program (under xvfb-run with a tray when there is no display).
OUT = TraySoftPhone/bin/Release/net48
TEST_OUT = tests/bin/Release/net48
XUNIT = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

build:
	$(MAKE) -C stubs/SipClientLib
	dotnet build tests/Tests.csproj -c Release
	cp stubs/SipClientLib/libSipClientLib.so $(OUT)/
	cp stubs/SipClientLib/libSipClientLib.so $(TEST_OUT)/

# The tests get a home of their own, so the registry under ~/.mono/registry starts empty.
test: build
	home=$$(mktemp -d) && cd $(TEST_OUT) && HOME=$$home mono $(XUNIT) Tests.dll -parallel none -noshadow

run: build
ifdef DISPLAY
	mono $(OUT)/TraySoftPhone.exe
else
	xvfb-run -a sh -c 'trayer & mono $(OUT)/TraySoftPhone.exe'
endif

.PHONY: build test run
