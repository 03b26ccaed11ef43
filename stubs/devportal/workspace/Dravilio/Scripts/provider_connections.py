"""Stand-in for the workspace's AI connections window: records that it was opened, with its --root."""
import argparse, datetime, pathlib

parser = argparse.ArgumentParser()
parser.add_argument("--root", required=True)
root = pathlib.Path(parser.parse_args().root)
record = root / "Saved" / "provider_connections.opened"
record.parent.mkdir(parents=True, exist_ok=True)
record.write_text(f"{datetime.datetime.now(datetime.timezone.utc).isoformat()} --root {root}\n")
print(f"AI connections opened for {root}")
