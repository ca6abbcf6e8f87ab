# Builds the uploader, starts pyftpdlib servers on 127.0.0.1 and runs the program against them.
import atexit, os, shutil, socket, subprocess as sp, sys, tempfile, time

def serve(kind, root, certs, port):
    from pyftpdlib import authorizers, handlers, servers
    handler = handlers.FTPHandler
    if kind == "active":
        class handler(handler):
            def ftp_PASV(self, line): self.respond("502 Passive mode refused.")
            ftp_EPSV = ftp_PASV
    if kind == "tls":
        from OpenSSL import SSL
        ctx = SSL.Context(SSL.TLS_SERVER_METHOD)
        ctx.use_certificate_chain_file(certs + "/srv.pem")
        ctx.use_privatekey_file(certs + "/srv.pem")
        ctx.load_verify_locations(certs + "/ca.pem")
        ctx.set_verify(SSL.VERIFY_PEER | SSL.VERIFY_FAIL_IF_NO_PEER_CERT, lambda *a: a[-1])
        handler = handlers.TLS_FTPHandler
        handler.ssl_context, handler.tls_control_required, handler.tls_data_required = ctx, True, True
    handler.authorizer = authorizers.DummyAuthorizer()
    handler.authorizer.add_user("user", "pass", root, perm="elrw")
    servers.FTPServer(("127.0.0.1", int(port)), handler).serve_forever()

def start(*command):
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        port = str(s.getsockname()[1])
    servers.append(sp.Popen(command + (port,), stdout=sp.DEVNULL, stderr=sp.DEVNULL))
    for _ in range(100):
        try:
            return socket.create_connection(("127.0.0.1", port)).close() or port
        except OSError:
            time.sleep(0.1)
    raise RuntimeError("no server on port %s: %s" % (port, command))

if len(sys.argv) > 1:
    sys.exit(serve(*sys.argv[1:]))

work, servers, results = tempfile.mkdtemp(), [], []

@atexit.register
def stop():
    for server in servers:
        server.kill()
    shutil.rmtree(work)

sp.run(["dotnet", "build", "-v", "q", os.path.dirname(os.path.abspath(__file__)) + "/../src", "-o", work], check=True)
files = [work + "/a.txt", work + "/b.bin"]
open(files[0], "wb").write(b"first\n")
open(files[1], "wb").write(os.urandom(70000))
certs = work + "/certs"
os.mkdir(certs)
open(certs + "/ca.cnf", "w").write("[ca]\ndefault_ca=c\n[c]\ndatabase=index\ndefault_md=sha256\ndefault_crl_days=1\n")
open(certs + "/index", "w").close()
crl = "crlDistributionPoints=URI:http://127.0.0.1:%s/ca.crl" % start(sys.executable, "-m", "http.server", "-b", "127.0.0.1", "-d", certs)
new = "openssl req -x509 -newkey rsa:2048 -nodes -days 1 -CA ca.pem -CAkey ca.pem -keyout %s -out %s -subj /CN="
for command in ["openssl req -x509 -newkey rsa:2048 -nodes -days 1 -keyout ca.pem -out ca.pem -subj /CN=CA",
                "openssl ca -gencrl -config ca.cnf -keyfile ca.pem -cert ca.pem -out ca.crl",
                (new % ("srv.pem", "srv.pem") + "127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -addext " + crl),
                new % ("cli.pem", "cli.pem") + "client",
                "openssl pkcs12 -export -passout pass: -in cli.pem -out cli.p12"]:
    sp.run(command.split(), cwd=certs, check=True, capture_output=True)
port = {}
for kind in ["plain", "active", "tls"]:
    os.mkdir(work + "/" + kind)
    port[kind] = start(sys.executable, __file__, kind, work + "/" + kind, certs)

def case(name, kind, args, code, lands, env={"SSL_CERT_FILE": certs + "/ca.pem"}):
    run = sp.run(["dotnet", work + "/FtpUpload.dll", "127.0.0.1", port[kind], "user", *args],
                 capture_output=True, text=True, env={**os.environ, **env})
    root, text = work + "/" + kind, run.stdout.strip()
    landed = {n: open(root + "/" + n, "rb").read() for n in os.listdir(root)}
    printed = {1: "Upload Files Success", 0: ""}.get(code, "(" + text[1:-1] + ")")
    ok = run.returncode == code % 256 and text == printed and landed == {
        os.path.basename(f): open(f, "rb").read() for f in lands}
    results.append(ok)
    print("PASS" if ok else "FAIL", name, run.returncode, repr(text), sorted(landed))
    for n in landed:
        os.remove(root + "/" + n)

passive, ftps = ["pass", "0", "0", ""], ["pass", "0", "1", certs + "/cli.p12"]
case("passive upload", "plain", passive + files, 1, files)
case("active upload", "active", ["pass", "1", "0", ""] + files, 1, files)
case("passive refused by server", "active", passive + files, -1, [])
case("explicit FTPS upload", "tls", ftps + files, 1, files)
case("untrusted FTPS server", "tls", ftps + files, -1, [], {})
case("wrong password", "plain", ["wrong"] + passive[1:] + files, -1, [])
case("fewer than eight arguments", "plain", passive[:3] + files[:1], 0, [])
print("%d passed, %d failed" % (results.count(True), results.count(False)))
sys.exit(not all(results))
