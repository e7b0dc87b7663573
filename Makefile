# `make test` builds the stand-ins of stubs/, the program and its tests, and runs the tests under
# Xvfb; `make run` starts the program on the desktop of $DISPLAY.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
STUBS = LD_PRELOAD=$(CURDIR)/stubs/libkernel32.so LD_LIBRARY_PATH=$(CURDIR)/stubs

build:
	gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
	gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c
	dotnet build tests

test: build
	$(STUBS) xvfb-run -a -s "-screen 0 1280x1024x24" mono \
		$(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe \
		tests/bin/Debug/net48/ScreenLockTimer.Tests.dll -noshadow

run: build
	$(STUBS) mono src/bin/Debug/net48/ScreenLockTimer.exe
