exe = src/bin/Debug/net48/LumiLink.exe

all: $(exe) stubs/System.Speech.dll stubs/libuser32.so

$(exe): src/Program.cs src/LumiLink.csproj
	dotnet build src

stubs/System.Speech.dll: stubs/System.Speech.cs
	mcs -target:library -out:$@ $<

stubs/libuser32.so: stubs/user32.c
	gcc -shared -fPIC -Wl,-soname,libuser32.so -o $@ $< -lX11 -lpthread

test: all
	python3 -m pytest -q tests
