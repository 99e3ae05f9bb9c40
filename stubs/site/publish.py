#!/usr/bin/env python3
"""Stand-in for the Pokédex website's publishing: builds one channel's release from a folder.

The site folder it writes is served with `python3 -m http.server --bind 127.0.0.1 --directory SITE`,
and POKEDEX_UPDATE_SITE points the launcher at it. It writes, as ChannelFeed.Parse and InstallJob read
them: the folder zipped under one top folder, with app/index.html carrying the version ({ v: "1.2.0" }) and,
for the beta, a BETA file; the zip in pieces; and latest.json (official) or beta.json (beta), whose
history keeps the versions published before. On request it also offers the launcher's own update.
"""
import argparse, datetime, hashlib, json, os, shutil, zipfile

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("site", help="the site's folder")
parser.add_argument("channel", choices=["official", "beta"])
parser.add_argument("source", help="the release's folder; it holds Pokedex.exe")
parser.add_argument("version")
parser.add_argument("--notes", default="", help="the notes, in English")
parser.add_argument("--notes-es", help="the notes in Spanish: the notes become {en, es}")
parser.add_argument("--beta-name", help="the beta's name (beta channel)")
parser.add_argument("--replaces", action="store_true", help="the beta replaces the official Pokédex (replaces=normal)")
parser.add_argument("--piece-size", type=int, default=1024 * 1024, help="bytes a piece of the zip")
parser.add_argument("--launcher", help="a PokedexLauncher.exe to offer as the launcher's update")
parser.add_argument("--launcher-version", help="that launcher's version")
args = parser.parse_args()

if not os.path.isfile(os.path.join(args.source, "Pokedex.exe")):
    parser.error("the release's folder has no Pokedex.exe")
if args.launcher and not args.launcher_version:
    parser.error("--launcher needs --launcher-version")

feed_name = "latest.json" if args.channel == "official" else "beta.json"
feed_path = os.path.join(args.site, feed_name)
earlier = {}
if os.path.isfile(feed_path):
    with open(feed_path, encoding="utf-8") as f:
        earlier = json.load(f)

folder = os.path.join(args.channel, args.version)
os.makedirs(os.path.join(args.site, folder), exist_ok=True)
zip_path = os.path.join(args.site, folder, "Pokedex.zip")
top = "Pokedex-" + args.version
with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
    for root, dirs, files in os.walk(args.source):
        for name in files:
            full = os.path.join(root, name)
            rel = os.path.relpath(full, args.source).replace(os.sep, "/")
            if rel not in ("app/index.html", "BETA"):
                z.write(full, top + "/" + rel)
    z.writestr(top + "/app/index.html", '<!DOCTYPE html>\n<title>Pokédex</title>\n<script>var pokedex = { v: "%s" };</script>\n' % args.version)
    if args.channel == "beta":
        z.writestr(top + "/BETA", "beta\n" + ("replaces=normal\n" if args.replaces else ""))

with open(zip_path, "rb") as f:
    data = f.read()
os.remove(zip_path)
pieces = []
for i in range(0, len(data), args.piece_size):
    name = "%s/Pokedex.zip.%03d" % (folder.replace(os.sep, "/"), len(pieces) + 1)
    with open(os.path.join(args.site, name), "wb") as f:
        f.write(data[i:i + args.piece_size])
    pieces.append([name, len(data[i:i + args.piece_size])])

history = [h for h in earlier.get("history", []) if h.get("version") != args.version]
if earlier.get("version") and earlier["version"] != args.version:
    history.insert(0, {"version": earlier["version"], "date": earlier.get("date"), "notes": earlier.get("notes")})

feed = {
    "version": args.version,
    "date": datetime.date.today().isoformat(),
    "notes": {"en": args.notes, "es": args.notes_es} if args.notes_es else args.notes,
    "history": history,
    "zip": {"sha256": hashlib.sha256(data).hexdigest(), "size": len(data), "pieces": pieces},
}
if args.channel == "beta":
    feed["betaName"] = args.beta_name or earlier.get("betaName")
if args.launcher:
    os.makedirs(os.path.join(args.site, "launcher"), exist_ok=True)
    url = "launcher/PokedexLauncher-%s.exe" % args.launcher_version
    shutil.copyfile(args.launcher, os.path.join(args.site, url))
    with open(args.launcher, "rb") as f:
        exe = f.read()
    feed["launcher"] = {"url": url, "version": args.launcher_version, "sha256": hashlib.sha256(exe).hexdigest(), "size": len(exe)}
elif "launcher" in earlier:
    feed["launcher"] = earlier["launcher"]

with open(feed_path, "w", encoding="utf-8") as f:
    json.dump(feed, f, ensure_ascii=False, indent=2)
print("Published %s %s: %d bytes in %d pieces, %s" % (args.channel, args.version, len(data), len(pieces), feed_path))
