#!/usr/bin/env python3
"""Stand-in for the launcher's patch feed, which can't be reached from here.

Publishes a game folder as a release and serves it on 127.0.0.1 over HTTP:
    python3 stubs/feed.py GAME_FOLDER [PORT]
The folder is zipped, the package is named <id>.zip after its SHA-256 (lowercase hex), and latest.xml carries
that id in its sha256 attribute; http.server sends both with Content-Length.
"""
import functools, hashlib, http.server, os, shutil, sys, tempfile

game, port = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 8000
out = tempfile.mkdtemp()
package = shutil.make_archive(os.path.join(out, "release"), "zip", game)
with open(package, "rb") as f: release = hashlib.sha256(f.read()).hexdigest()
os.rename(package, os.path.join(out, release + ".zip"))
with open(os.path.join(out, "latest.xml"), "w") as f: f.write('<release sha256="%s"/>\n' % release)
print("serving release %s on http://127.0.0.1:%d/" % (release, port), flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=out)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
