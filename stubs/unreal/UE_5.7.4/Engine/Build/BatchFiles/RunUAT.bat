#!/usr/bin/env python3
"""Stand-in for Unreal's RunUAT.bat: BuildCookRun writes <archivedirectory>/Windows/Dravilio.exe, a small stand-in game."""
import os, sys

args = sys.argv[1:]
if not args or args[0] != "BuildCookRun":
    sys.exit("RunUAT stand-in: only BuildCookRun is provided")
options = dict(arg[1:].split("=", 1) for arg in args[1:] if arg.startswith("-") and "=" in arg)
if not os.path.isfile(options.get("project", "")) or "archivedirectory" not in options:
    sys.exit("RunUAT stand-in: -project=<existing .uproject> and -archivedirectory=<folder> are required")
print("BuildCookRun stand-in: building, cooking, staging and archiving " + options["project"], flush=True)
game = os.path.join(options["archivedirectory"], "Windows", "Dravilio.exe")
os.makedirs(os.path.dirname(game), exist_ok=True)
with open(game, "w") as file:
    file.write('#!/bin/sh\n# Stand-in Dravilio game written by the RunUAT.bat stand-in.\necho "Dravilio stand-in game running with arguments: $*"\n')
os.chmod(game, 0o755)
print("BuildCookRun stand-in: archived " + game)
