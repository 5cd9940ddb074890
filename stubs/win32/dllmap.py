#!/usr/bin/env python3
"""Adds the win32 stand-in's dllmap lines (stubs/win32/CYREVIALauncher.exe.config) to a built
CYREVIALauncher.exe.config, so that mono takes user32 and kernel32 from libuser32.dll.so."""
import os, re, sys

config = sys.argv[1]
stub = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'CYREVIALauncher.exe.config')).read()
text = open(config).read() if os.path.exists(config) else '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n'
if '<dllmap' not in text:
    maps = '\n'.join(re.findall(r'  <dllmap[^>]*/>', stub))
    open(config, 'w').write(text.replace('<configuration>', '<configuration>\n' + maps, 1))
