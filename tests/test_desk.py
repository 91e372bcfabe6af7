"""Drives bin/Desk.exe as a user does, each launch with its own temporary profile or HOME."""
import glob
import json
import os
import pathlib
import re
import shutil
import subprocess
import tempfile
import unittest
import urllib.request

EXE = os.path.abspath("bin/Desk.exe")


class DeskTest(unittest.TestCase):
    def setUp(self):
        self.root = tempfile.mkdtemp()
        self.addCleanup(shutil.rmtree, self.root)
        self.profile = os.path.join(self.root, "profile")
        recorder = os.path.join(self.root, "browser")
        with open(recorder, "w") as script:
            script.write('#!/bin/sh\necho "$1" > "$0.opened"\n')
        os.chmod(recorder, 0o755)
        self.env = dict(os.environ, LANG="C.UTF-8", HOME=self.root, BROWSER=recorder)
        self.env.pop("XDG_DATA_HOME", None)

    def run_desk(self, *args):
        return subprocess.run(["mono", EXE] + list(args), env=self.env, stdin=subprocess.DEVNULL,
                              capture_output=True, text=True, timeout=60)

    def start(self, *args):
        """Starts the desk and returns the page address and what it printed before it."""
        desk = subprocess.Popen(["mono", EXE] + list(args), env=self.env, stdin=subprocess.DEVNULL,
                                stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)
        self.addCleanup(self.stop, desk)
        printed = ""
        while "学习台已启动" not in printed:
            line = desk.stdout.readline()
            self.assertTrue(line, printed)
            printed += line
        self.desk = desk
        return re.search(r"http://127\.0\.0\.1:\d+/", printed).group(0), printed

    def stop(self, desk):
        desk.kill()
        desk.wait()
        desk.stdout.close()

    def fetch(self, url, body=None):
        with urllib.request.urlopen(url, body, timeout=10) as answer:
            return answer.read().decode("utf-8")

    def cache(self, home):
        folders = glob.glob(os.path.join(home, "cache", "*"))
        self.assertEqual(len(folders), 1)
        self.assertRegex(os.path.basename(folders[0]), "^[0-9a-f]{16}$")
        return folders[0]

    def test_first_launch_unpacks_and_saves_session(self):
        url, _ = self.start("--profile", self.profile, "--no-browser")
        with open("bin/DeskFiles") as manifest:
            expected = sorted(row[66:].rstrip("\n") for row in manifest)
        cache = self.cache(self.profile)
        unpacked = sorted(os.path.relpath(os.path.join(d, f), cache) for d, _, fs in os.walk(cache) for f in fs)
        self.assertEqual(unpacked, expected)
        page = self.fetch(url)
        self.assertIn("<title>学习台</title>", page)
        self.assertIn("连接摄像头", page)
        self.assertNotIn("启动程序", page)
        self.fetch(url + "session", json.dumps({"camera": "前置摄像头"}).encode("utf-8"))
        with open(os.path.join(self.profile, "data", "session.json"), encoding="utf-8") as session:
            self.assertEqual(json.load(session), {"camera": "前置摄像头"})
        self.assertEqual(json.loads(self.fetch(url + "session")), {"camera": "前置摄像头"})

    def test_demo_writes_no_session(self):
        url, _ = self.start("--profile", self.profile, "--demo", "--no-browser")
        self.assertIn("演示模式", self.fetch(url))
        self.fetch(url + "session", b'{"camera": "x"}')
        self.assertFalse(os.path.exists(os.path.join(self.profile, "data")))

    def test_default_profile_opens_browser_and_shows_exe(self):
        url, printed = self.start()
        self.assertIn("首次启动", printed)
        self.cache(os.path.join(self.root, ".local", "share", "Dravetix", "LearningDesk"))
        # The desk opens the browser before it serves, so the page answers only after that.
        self.assertIn("启动程序：" + EXE, self.fetch(url))
        with open(self.env["BROWSER"] + ".opened") as opened:
            self.assertEqual(opened.read().strip(), url)

    def test_profile_must_be_absolute(self):
        for args in (["--profile", "relative"], ["--profile"]):
            result = self.run_desk(*args)
            self.assertEqual(result.returncode, 1)
            self.assertIn("--profile 需要绝对目录。", result.stderr)

    def test_later_launch_refuses_altered_cache(self):
        self.start("--profile", self.profile, "--no-browser")
        self.stop(self.desk)
        cache = self.cache(self.profile)
        entry, extra, dll = (pathlib.Path(cache, name) for name in ("desk_entry.py", "notes.txt", "runtime/python312.dll"))
        original, away = entry.read_bytes(), pathlib.Path(self.root, "python312.dll")
        cases = [("文件校验失败：desk_entry.py", lambda: entry.write_bytes(original + b"#"), lambda: entry.write_bytes(original)),
                 ("多余文件：notes.txt", extra.touch, extra.unlink),
                 ("缓存文件缺失。", lambda: dll.rename(away), lambda: away.rename(dll))]
        for message, alter, restore in cases:
            with self.subTest(message):
                alter()
                result = self.run_desk("--profile", self.profile, "--no-browser")
                restore()
                self.assertEqual(result.returncode, 1)
                self.assertIn(message, result.stderr)
                self.assertIn("移走此缓存目录", result.stderr)
        self.start("--profile", self.profile, "--no-browser")

    def test_camera_check(self):
        result = self.run_desk("--camera-check")
        self.assertEqual(result.returncode, 0, result.stderr)
        self.assertIn("摄像头检查（仅本机，不采图）", result.stdout)
        if not os.path.isdir("/sys/class/video4linux"):
            self.assertIn("未枚举到成像设备", result.stdout)
        self.assertTrue(result.stdout.rstrip().endswith("允许浏览器访问；设备存在不等于已出画。"))


if __name__ == "__main__":
    unittest.main()
