# Stand-in for the download server (an S3 bucket behind HTTPS): serves the files of a folder over HTTPS on
# localhost with the certificate from prepare.sh, answers a missing key with S3's XML error, and a key that has
# a "<key>.redirect" file beside it with a 301 to the URL that file holds (S3's website redirect location).
# Usage: python3 serve.py [folder] [port]
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
root = sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, 'out', 'www')
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8443


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        path = self.translate_path(self.path)
        if os.path.isfile(path + '.redirect'):
            with open(path + '.redirect') as f:
                location = f.read().strip()
            self.send_response(301)
            self.send_header('Location', location)
            self.send_header('Content-Length', '0')
            self.end_headers()
        elif os.path.isfile(path):
            super().do_GET()
        else:
            body = (b'<?xml version="1.0" encoding="UTF-8"?>\n<Error><Code>NoSuchKey</Code>'
                    b'<Message>The specified key does not exist.</Message></Error>')
            self.send_response(404)
            self.send_header('Content-Type', 'application/xml')
            self.send_header('Content-Length', str(len(body)))
            self.end_headers()
            self.wfile.write(body)


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, 'out', 'localhost.crt'), os.path.join(here, 'out', 'localhost.key'))
server = http.server.ThreadingHTTPServer(('localhost', port), functools.partial(Handler, directory=root))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
