# Builds bin/Desk.exe with the desk from app/ embedded, and the Windows stand-ins beside it.
RUNTIME = vcruntime140.dll vcruntime140_1.dll msvcp140.dll msvcp140_1.dll python312.dll
MCS = mcs -sdk:4.8 -langversion:5 -nologo

all: bin/Desk.exe bin/Desk.exe.config bin/libwindows.so

# On Windows runtime/ holds the embeddable Python runtime; here its DLLs are empty placeholders.
bin/DeskFiles: $(shell find app -type f) Makefile
	rm -rf bin/payload bin/DeskPayload.zip && mkdir -p bin/payload/runtime
	cp -r app/. bin/payload
	cd bin/payload/runtime && touch $(RUNTIME)
	cd bin/payload && find . -type f -printf '%P\n' | LC_ALL=C sort | xargs sha256sum > ../DeskFiles
	cd bin/payload && zip -qrXD ../DeskPayload .

bin/System.Management.dll: stubs/System.Management.cs
	mkdir -p bin && $(MCS) -target:library -out:$@ $<

bin/Desk.exe: src/*.cs bin/DeskFiles bin/System.Management.dll
	$(MCS) -out:$@ -r:System.IO.Compression.dll -r:bin/System.Management.dll \
		-resource:bin/DeskFiles,DeskFiles -resource:bin/DeskPayload.zip,DeskPayload src/*.cs

bin/Desk.exe.config: stubs/Desk.exe.config
	cp $< $@

bin/libwindows.so: stubs/windows.c
	gcc -shared -fPIC -O2 -o $@ $< -ldl

test: all
	python3 -m unittest discover -s tests -v

.PHONY: all test
