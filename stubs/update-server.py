#!/usr/bin/env python3
"""Stand-in for the vendor's update server, which these machines cannot reach.

Usage: update-server.py PORT VERSION BUILD

Builds a release zip in a fresh temporary folder ("CYSATIX POS.exe", compiled
from stubs/pos/CysatixPos.cs with mcs, and resources/app/build/web with
version.json and main.dart.js), writes repair-latest.json with the zip's real
size and md5, prints the manifest's URL and serves the folder on 127.0.0.1:PORT.
"""
import datetime
import functools
import hashlib
import http.server
import json
import os
import subprocess
import sys
import tempfile
import zipfile


def main():
    port, version, build = int(sys.argv[1]), sys.argv[2], int(sys.argv[3])
    folder = tempfile.mkdtemp(prefix='ralvidor-release-')
    exe = os.path.join(folder, 'CYSATIX POS.exe')
    source = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'pos', 'CysatixPos.cs')
    subprocess.run(['mcs', '-out:' + exe, source], check=True)

    zip_name = 'CYSATIX-POS-%s+%d-full.zip' % (version, build)
    zip_path = os.path.join(folder, zip_name)
    web = 'resources/app/build/web/'
    with zipfile.ZipFile(zip_path, 'w', zipfile.ZIP_DEFLATED) as archive:
        archive.write(exe, 'CYSATIX POS.exe')
        archive.writestr(web + 'version.json', json.dumps({'version': version, 'build_number': str(build)}))
        archive.writestr(web + 'main.dart.js', 'headers["X-CYSATIX-Device-Id"] = deviceId;\n')
    os.remove(exe)

    with open(zip_path, 'rb') as f:
        md5 = hashlib.md5(f.read()).hexdigest()
    manifest = {
        'version': '%s+%d' % (version, build),
        'build_number': build,
        'download_url': 'http://127.0.0.1:%d/%s' % (port, zip_name),
        'size': os.path.getsize(zip_path),
        'md5': md5,
        'published_at': datetime.datetime.now(datetime.timezone.utc).isoformat(),
    }
    with open(os.path.join(folder, 'repair-latest.json'), 'w') as f:
        json.dump(manifest, f, indent=2)

    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    server = http.server.ThreadingHTTPServer(('127.0.0.1', port), handler)
    print('http://127.0.0.1:%d/repair-latest.json' % port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
