"""One test a job of LumiLink, started as stubs/run starts it (Xvfb, trayer, the server stand-in, MONO_PATH and
LD_PRELOAD), each for a new user (HOME a fresh folder) and driven as a user would, with xdotool."""
import json, os, queue, re, socket, subprocess, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
import pytest

STUBS = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "stubs")
EXE = os.path.join(STUBS, "../src/bin/Debug/net48/LumiLink.exe")
ICON, SECOND_ITEM, YES = ("12", "12"), ("100", "46"), ("594", "402")


def xdotool(*words):
    return subprocess.run(["xdotool", *words], capture_output=True, text=True).stdout


def window(title, timeout=20):
    end = time.time() + timeout
    while time.time() < end:
        if title in (xdotool("getwindowname", w).strip() for w in xdotool("search", "--name", ".").split()):
            return True
        time.sleep(0.5)


def fill(url, name, code):
    xdotool("mousemove", "635", "283", "click", "1", "sleep", "0.3", "key", "ctrl+a", "type", url)
    xdotool("key", "Tab", "ctrl+a", "type", name)
    xdotool("key", "Tab", "ctrl+a", "type", code)
    xdotool("mousemove", "635", "470", "click", "1")


def menu(item):
    xdotool("sleep", "1", "mousemove", *ICON, "click", "3", "sleep", "1", "mousemove", *item, "click", "1")


class Lines:
    """A process whose printed lines are read as they come."""
    def __init__(self, proc):
        self.proc, self.lines = proc, queue.Queue()
        threading.Thread(target=lambda: [self.lines.put(line.rstrip("\n")) for line in proc.stdout], daemon=True).start()

    def expect(self, pattern, timeout=15):
        end = time.time() + timeout
        while True:
            try:
                match = re.search(pattern, self.lines.get(timeout=max(0, end - time.time())))
            except queue.Empty:
                return None
            if match:
                return match

    def send(self, line):
        self.proc.stdin.write(line + "\n")
        self.proc.stdin.flush()


class Lumi:
    def __init__(self, home):
        self.home, self.launch, self.procs = home, str(home / "launch.json"), []
        self.config = home / ".config/LumiLink/connection.dat"
        self.run_values = home / ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml"

    def start(self, command, **env):
        proc = subprocess.Popen(command, env=dict(os.environ, HOME=str(self.home), LANG="C.UTF-8", **env), text=True,
                                encoding="utf-8", stdin=subprocess.PIPE, stdout=subprocess.PIPE, stderr=subprocess.STDOUT)
        self.procs.append(proc)
        return Lines(proc)

    def server(self, *options):
        server = self.start(["python3", os.path.join(STUBS, "lumi_server.py"), "--launch", self.launch, *options])
        server.code = server.expect(r"^code (\w{8})$")[1]
        return server

    def app(self, *args, exe=EXE):
        return self.start(["mono", exe, *args], MONO_PATH=STUBS, LD_PRELOAD=os.path.join(STUBS, "libuser32.so"))

    def dialog(self):
        app = self.app()
        assert window("루미 · 이 PC 연결")
        return app

    def pair(self, server, app):
        fill("https://localhost/", "office", server.code)
        assert server.expect("^paired office$") and server.expect("^heartbeat office seq=1 first=True")
        return app


@pytest.fixture(scope="session", autouse=True)
def display():
    xvfb = subprocess.Popen(["Xvfb", "-displayfd", "1", "-screen", "0", "1280x800x24", "-nolisten", "tcp"],
                            stdout=subprocess.PIPE, stderr=subprocess.DEVNULL, text=True)
    os.environ["DISPLAY"] = ":" + xvfb.stdout.readline().strip()
    tray = subprocess.Popen(["trayer", "--edge", "top", "--align", "left", "--widthtype", "pixel", "--width", "100",
                             "--heighttype", "pixel", "--height", "30"], stderr=subprocess.DEVNULL)
    yield
    tray.kill()
    xvfb.kill()


@pytest.fixture
def lumi(tmp_path):
    lumi = Lumi(tmp_path)
    yield lumi
    for proc in reversed(lumi.procs):
        proc.kill()
        proc.wait()


def test_main_pc_start(lumi):
    server = lumi.server()
    lumi.app("--main", lumi.launch)
    assert server.expect("^heartbeat 메인 PC seq=1 first=True")
    assert server.expect("^heartbeat 메인 PC seq=2 first=False")


def test_pairing(lumi):
    server = lumi.server()
    app = lumi.dialog()
    with socket.create_server(("127.0.0.1", 80)) as plain:
        plain.settimeout(4)
        fill("http://localhost/", "office", server.code)
        with pytest.raises(socket.timeout):
            plain.accept()
    assert not lumi.config.exists()
    lumi.pair(server, app)
    assert not lumi.config.read_bytes().startswith(b"{")
    installed = lumi.home / ".config/LumiLink/LumiLink.exe"
    assert installed.exists() and f'name="LumiDeviceLink"\ntype="string">&quot;{installed}&quot;' in lumi.run_values.read_text()


def test_start_from_saved_connection(lumi):
    server = lumi.server()
    lumi.pair(server, lumi.dialog()).proc.kill()
    installed = str(lumi.home / ".config/LumiLink/LumiLink.exe")
    saved = lumi.app(exe=installed)
    assert server.expect("^heartbeat office seq=1 first=True", timeout=6)
    saved.proc.kill()
    lumi.config.write_bytes(b"damaged")
    lumi.app(exe=installed)
    assert window("루미 연결")
    assert not server.expect("^heartbeat", timeout=3)


def test_presence_and_backoff(lumi):
    tries = []

    class Refuse(BaseHTTPRequestHandler):
        def do_POST(self):
            tries.append(time.time())
            self.send_error(401)

    refuse = ThreadingHTTPServer(("127.0.0.1", 0), Refuse)
    threading.Thread(target=refuse.serve_forever, daemon=True).start()
    refused = str(lumi.home / "refused.json")
    with open(refused, "w") as f:
        json.dump({"admin_port": refuse.server_address[1], "local_secret": "wrong"}, f)
    lumi.app("--main", refused)
    started = time.time()
    server = lumi.server()
    lumi.app("--main", lumi.launch)
    assert server.expect("^heartbeat 메인 PC seq=1 first=True idle=86400 has_input=False")
    xdotool("mousemove_relative", "5", "5")
    idle = server.expect(r"^heartbeat 메인 PC seq=2 first=False idle=([\d.]+) has_input=True")
    assert idle and float(idle[1]) < 5.5
    time.sleep(max(0, started + 24 - time.time()))
    refuse.shutdown()
    assert 2 <= len(tries) <= 4  # 0, 5, 10 and 20 s after start, not every 5 s


def test_notifications(lumi):
    server = lumi.server("--alert", "voice")
    app = lumi.app("--main", lumi.launch)
    assert server.expect("^heartbeat 메인 PC seq=1")
    text = "가나다" * 100
    server.send(text)
    assert server.expect("^receipt 메인 PC 1$")
    assert app.expect("^speak: (.*)")[1] == text[:240] + "… 자세한 내용은 대화에서 확인해 주세요."


def test_open(lumi):
    server = lumi.server()
    lumi.app("--main", lumi.launch)
    assert server.expect("^heartbeat 메인 PC seq=1")
    xdotool("sleep", "1", "mousemove", *ICON, "click", "--repeat", "2", "--delay", "80", "1")
    assert server.expect("^open 메인 PC$")


def test_disconnect(lumi):
    server = lumi.server()
    app = lumi.pair(server, lumi.dialog())
    menu(SECOND_ITEM)
    assert window("루미")
    xdotool("mousemove", *YES, "click", "1")
    assert server.expect("^disconnected office$")
    app.proc.wait(10)
    assert not lumi.config.exists() and "LumiDeviceLink" not in lumi.run_values.read_text()


def test_exit(lumi):
    server = lumi.server()
    app = lumi.app("--main", lumi.launch)
    assert server.expect("^heartbeat 메인 PC seq=1")
    menu(SECOND_ITEM)
    app.proc.wait(10)
