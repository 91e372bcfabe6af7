"""学习台：在本机 127.0.0.1 上提供学习台页面，课堂记录存于 LEARNING_DESK_DATA。

Desk.exe runs this from the unpacked cache folder, which is re-hashed on every launch, so nothing
is written beside this file."""
import html
import http.server
import json
import os
import sys
import webbrowser

DEMO = "--demo" in sys.argv
DATA = os.environ["LEARNING_DESK_DATA"]
PAGE = """<!doctype html>
<html lang="zh-CN"><head><meta charset="utf-8"><title>学习台</title></head>
<body><h1>学习台</h1>
%s
<p><button id="connect">连接摄像头</button> <span id="state"></span></p>
<video id="view" autoplay playsinline muted width="640"></video>
<script>
const state = document.getElementById("state");
fetch("/session").then(r => r.json()).then(s => { if (s.camera) state.textContent = "上次连接：" + s.camera; });
document.getElementById("connect").onclick = () => Promise.resolve()
  .then(() => navigator.mediaDevices.getUserMedia({video: true}))
  .then(stream => {
    const camera = stream.getVideoTracks()[0].label;
    document.getElementById("view").srcObject = stream;
    state.textContent = "已连接：" + camera;
    return fetch("/session", {method: "POST", body: JSON.stringify({camera: camera})});
  })
  .catch(error => { state.textContent = "浏览器未允许访问摄像头：" + error.name + " " + error.message; });
</script></body></html>
"""


def load():
    try:
        with open(DATA, encoding="utf-8") as source:
            return json.load(source)
    except FileNotFoundError:
        return {}


def notes():
    lines = ["<p>课堂目录：%s</p>" % html.escape(os.environ["LEARNING_DESK_HOME"])]
    exe = os.environ.get("LEARNING_DESK_RELEASE_EXE")
    if exe:
        lines.append("<p>启动程序：%s</p>" % html.escape(exe))
    if DEMO:
        lines.append("<p>演示模式：不保存课堂记录。</p>")
    return "\n".join(lines)


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, body, kind):
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/":
            self.reply(PAGE % notes(), "text/html")
        elif self.path == "/session":
            self.reply(json.dumps(load(), ensure_ascii=False), "application/json")
        else:
            self.send_error(404)

    def do_POST(self):
        if self.path != "/session":
            return self.send_error(404)
        session = load()
        session["camera"] = json.loads(self.rfile.read(int(self.headers["Content-Length"])))["camera"]
        # A demo shares its profile with a normal session, so it writes nothing there.
        if not DEMO:
            os.makedirs(os.path.dirname(DATA), exist_ok=True)
            with open(DATA, "w", encoding="utf-8") as target:
                json.dump(session, target, ensure_ascii=False)
        self.reply(json.dumps(session, ensure_ascii=False), "application/json")


def main():
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    url = "http://127.0.0.1:%d/" % server.server_port
    print("学习台已启动：" + url + "（按 Ctrl+C 退出）")
    if "--no-browser" not in sys.argv:
        webbrowser.open(url)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
