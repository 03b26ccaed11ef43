"""Windows build and play for a Dravilio workspace.

The launcher runs it from its own folder as: python WindowsSetup.py build|play --root ROOT
with the engine in DRAVILIO_UE_ROOT. DRAVILIO_ASSET_CACHE_BUNDLE, when set, reaches the build tools
unchanged through the inherited environment.
"""
import argparse
import json
import os
import shutil
import subprocess
import sys
import uuid
from pathlib import Path


def fail(message):
    print(message, file=sys.stderr)
    sys.exit(1)


def phase(name):
    print("DRAVILIO_BUILD_PHASE: " + name, flush=True)


def run(command):
    code = subprocess.call(command)
    if code:
        sys.exit(code)


def build(root, engine):
    builds = root / "Builds"
    staging = builds / ("Staging-" + uuid.uuid4().hex)
    phase("Building, cooking and packaging Win64")
    run([str(engine / "Engine" / "Build" / "BatchFiles" / "RunUAT.bat"), "BuildCookRun",
         "-project=" + str(root / "Dravilio.uproject"), "-platform=Win64", "-clientconfig=Development",
         "-build", "-cook", "-stage", "-pak", "-archive", "-archivedirectory=" + str(staging),
         "-unattended", "-utf8output"])
    phase("Replacing Builds/Win64")
    if not (staging / "Windows" / "Dravilio.exe").is_file():
        fail("The Windows build did not produce Dravilio.exe. Open View details for the build output, then retry Build.")
    win64 = builds / "Win64"
    if win64.exists():
        shutil.rmtree(win64)
    shutil.move(str(staging / "Windows"), str(win64))
    shutil.rmtree(staging, ignore_errors=True)
    phase("Running automation tests")
    run([str(engine / "Engine" / "Binaries" / "Win64" / "UnrealEditor-Cmd.exe"), str(root / "Dravilio.uproject"),
         "-ExecCmds=Automation RunTests Dravilio; Quit", "-unattended", "-nullrhi", "-nosplash", "-log"])
    phase("Windows build and automation tests passed")


def play(root):
    selection = root / "Saved" / "GameDelivery" / "play.json"
    game = Path(json.loads(selection.read_text())["executable"]) if selection.is_file() else root / "Builds" / "Win64" / "Dravilio.exe"
    if not game.is_file():
        fail("There is no Windows build to play at " + str(game) + ". Use Build first.")
    sys.exit(subprocess.call([str(game)], cwd=str(game.parent)))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("action", choices=["build", "play"])
    parser.add_argument("--root", required=True)
    options = parser.parse_args()
    root = Path(options.root).resolve()
    engine = Path(os.environ.get("DRAVILIO_UE_ROOT") or "-")
    if not (engine / "Engine" / "Build" / "Build.version").is_file():
        fail("Unreal Engine 5.7.4 was not found. Install or locate it in the launcher, then retry.")
    if not (root / "Dravilio.uproject").is_file():
        fail("No Dravilio workspace at " + str(root) + ". Choose a valid workspace in the launcher.")
    if options.action == "build":
        build(root, engine)
    else:
        play(root)


if __name__ == "__main__":
    main()
