"""Game versions for the launcher's Game versions window.

Run from the launcher's folder as:
python GameDelivery/game_installation.py inspect|stage|activate|rollback|handover|restore-play
    --config game-delivery.local.json --workspace ROOT --cancel-file FILE
Staged versions live in STORE/<version> (config "store", default GameVersions beside the config) with their
selection in STORE/state.json; handover points the next Play at the selected version through
ROOT/Saved/GameDelivery/play.json, which WindowsSetup.py play follows. Saves and runtimes are never deleted.
"""
import argparse
import datetime
import hashlib
import json
import os
import re
import shutil
import sys
import uuid
import zipfile
from pathlib import Path


class Cancelled(Exception):
    pass


def fail(message):
    print(message, file=sys.stderr)
    sys.exit(1)


def load_config(path):
    if not path.is_file() or path.stat().st_size > 16 * 1024:
        fail("The game-version configuration is missing or larger than 16 KiB.")
    try:
        config = json.loads(path.read_text(encoding="utf-8"))
    except ValueError:
        fail("The game-version configuration is not valid JSON.")
    if not isinstance(config, dict) or not re.fullmatch(r"[A-Za-z0-9][A-Za-z0-9._-]{0,63}", str(config.get("version", ""))) \
            or not re.fullmatch(r"[a-f0-9]{64}", str(config.get("sha256", ""))) or not isinstance(config.get("archive"), str):
        fail("The game-version configuration needs a version, an archive and its lowercase SHA-256.")
    config["archive"] = path.parent / config["archive"]
    config["store"] = path.parent / config.get("store", "GameVersions")
    return config


def write_json(path, value):
    path.parent.mkdir(parents=True, exist_ok=True)
    temporary = path.with_name(path.name + "." + uuid.uuid4().hex + ".tmp")
    temporary.write_text(json.dumps(value, indent=1), encoding="utf-8")
    os.replace(temporary, path)


def point_play(play_file, store, version):
    write_json(play_file, {"version": version, "executable": str(store / version / "Dravilio.exe"),
                           "time": datetime.datetime.now(datetime.timezone.utc).isoformat()})


def staged(store, version, sha256):
    marker = store / version / ".dravilio-staged"
    return marker.is_file() and marker.read_text().strip() == sha256 and (store / version / "Dravilio.exe").is_file()


def stage(config, store, cancel_file):
    version = config["version"]
    if staged(store, version, config["sha256"]):
        print(f"Version {version} is already staged and verified; reusing it.")
        return
    if (store / version).exists():
        fail(f"{store / version} holds other files. Move them away before staging version {version}.")
    store.mkdir(parents=True, exist_ok=True)
    copy = store / f".incoming-{uuid.uuid4().hex}.zip"
    folder = store / f".staging-{uuid.uuid4().hex}"
    try:
        digest = hashlib.sha256()
        with open(config["archive"], "rb") as source, open(copy, "wb") as target:
            for block in iter(lambda: source.read(1 << 20), b""):
                if cancel_file.exists():
                    raise Cancelled
                digest.update(block)
                target.write(block)
        if digest.hexdigest() != config["sha256"]:
            fail(f"The archive for version {version} does not match its SHA-256; nothing was staged.")
        with zipfile.ZipFile(copy) as archive:
            for entry in archive.infolist():
                if cancel_file.exists():
                    raise Cancelled
                target = (folder / entry.filename).resolve()
                if entry.filename.startswith(("/", "\\")) or not target.is_relative_to(folder.resolve()):
                    fail(f"The archive for version {version} has an unsafe entry: {entry.filename}")
                archive.extract(entry, folder)
                if entry.external_attr >> 16:
                    os.chmod(target, (entry.external_attr >> 16) & 0o777)
        if not (folder / "Dravilio.exe").is_file():
            fail(f"The archive for version {version} has no Dravilio.exe at its top.")
        (folder / ".dravilio-staged").write_text(config["sha256"])
        folder.rename(store / version)
        print(f"Version {version} staged and verified in {store / version}.")
    except Cancelled:
        fail("Staging cancelled; the partial files were removed.")
    except OSError as error:
        fail(f"Version {version} could not be staged: {error}")
    finally:
        copy.unlink(missing_ok=True)
        shutil.rmtree(folder, ignore_errors=True)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("action", choices=["inspect", "stage", "activate", "rollback", "handover", "restore-play"])
    parser.add_argument("--config", required=True)
    parser.add_argument("--workspace", required=True)
    parser.add_argument("--cancel-file", required=True)
    options = parser.parse_args()
    config = load_config(Path(options.config).resolve())
    store, root, version = config["store"], Path(options.workspace).resolve(), config["version"]
    state_file, play_file = store / "state.json", root / "Saved" / "GameDelivery" / "play.json"
    state = {"selected": None, "previous": None, "play": None, "previous_play": None}
    if state_file.is_file():
        state.update(json.loads(state_file.read_text(encoding="utf-8")))
    build = root / "Builds" / "Win64" / "Dravilio.exe"
    if options.action in ("handover", "restore-play") and config.get("validation_only") is not False:
        fail("This configuration is for validation only; development Play stays unchanged.")
    if options.action == "inspect":
        versions = sorted(p.name for p in store.iterdir() if p.is_dir() and not p.name.startswith(".")) if store.is_dir() else []
        print(f"Configured version: {version}")
        print("Staged versions: " + (", ".join(versions) or "none"))
        print(f"Selected: {state['selected'] or 'none'}; previous: {state['previous'] or 'none'}")
        play = json.loads(play_file.read_text(encoding="utf-8")) if play_file.is_file() else None
        print(f"Next Play uses: version {play['version']} ({play['executable']})" if play else f"Next Play uses: the workspace build {build}")
    elif options.action == "stage":
        stage(config, store, Path(options.cancel_file))
    elif options.action == "activate":
        if not staged(store, version, config["sha256"]):
            fail(f"Version {version} is not staged and verified yet. Use Stage update first.")
        if state["selected"] != version:
            state["previous"], state["selected"] = state["selected"], version
        write_json(state_file, state)
        print(f"Version {version} selected; previous: {state['previous'] or 'none'}.")
    elif options.action == "rollback":
        if not state["previous"]:
            fail("There is no previous version to roll back to.")
        state["selected"], state["previous"] = state["previous"], state["selected"]
        write_json(state_file, state)
        print(f"Version {state['selected']} selected again; {state['previous']} stays on disk.")
    elif options.action == "handover":
        if not state["selected"] or not (store / state["selected"] / "Dravilio.exe").is_file():
            fail("Select a verified version before using it for the next Play.")
        state["previous_play"], state["play"] = state["play"], state["selected"]
        point_play(play_file, store, state["play"])
        write_json(state_file, state)
        print(f"The next Play uses version {state['play']}. Nothing was started.")
    else:
        if not state["play"] or not play_file.is_file():
            fail("Play already uses the workspace build; there is nothing to restore.")
        handed_over = datetime.datetime.fromisoformat(json.loads(play_file.read_text(encoding="utf-8"))["time"]).timestamp()
        if build.is_file() and build.stat().st_mtime > handed_over:
            fail("Builds/Win64 has newer local development changes since the handover; restore refused.")
        state["play"], state["previous_play"] = state["previous_play"], None
        if state["play"]:
            point_play(play_file, store, state["play"])
        else:
            play_file.unlink()
        write_json(state_file, state)
        print(f"The next Play uses {'version ' + state['play'] if state['play'] else 'the workspace build'} again.")


if __name__ == "__main__":
    main()
