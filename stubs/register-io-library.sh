#!/usr/bin/env bash
# Registers the stand-in instrument I/O library (stubs/Bus.cs) as the real one would be found:
# the plug-in looks for HKLM\SOFTWARE\agilent\IO Libraries and ...\IO Libraries Suite, and Mono
# keeps HKLM as folders with lower-case key names. Needs write access there (root).
set -euo pipefail
store="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/agilent"
mkdir -p "$store/io libraries" "$store/io libraries suite"
