#!/usr/bin/env python3
"""Stand-in for the host that serves mod packages: serves the files of FOLDER on 127.0.0.1:PORT, each with
its length and Content-Disposition: attachment; filename="NAME".  Usage: modhost.py PORT FOLDER"""
import functools, http.server, os, sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def end_headers(self):
        self.send_header('Content-Disposition', 'attachment; filename="%s"' % os.path.basename(self.path))
        super().end_headers()


http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])),
                                functools.partial(Handler, directory=sys.argv[2])).serve_forever()
