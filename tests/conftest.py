"""End-to-end helpers: a temporary install from the build output and stubs/, run as `mono Launcher.exe`
under Xvfb with trayer, with its own AIHOT_HOME and a free port."""
import json
import os
import shutil
import socket
import subprocess
import time
import urllib.request
from pathlib import Path

import pytest

ROOT = Path(__file__).resolve().parents[1]
STUBS = ROOT / 'stubs'
EXE = ROOT / 'bin' / 'Release' / 'net48' / 'Launcher.exe'


def wait(condition, timeout=30):
    end = time.time() + timeout
    while time.time() < end:
        value = condition()
        if value:
            return value
        time.sleep(0.2)
    raise AssertionError('timed out waiting for %s' % condition)


def xdotool(*args):
    return subprocess.run(['xdotool', *args], capture_output=True, text=True).stdout.split()


def window(name):
    """The id of the window (or child window, such as a button or label) whose title is name."""
    return wait(lambda: next((w for w in xdotool('search', '--name', '.')
                              if subprocess.run(['xdotool', 'getwindowname', w], capture_output=True,
                                                text=True).stdout.strip() == name), None))


def click(name):
    subprocess.run(['xdotool', 'mousemove', '--window', window(name), '20', '20', 'click', '1'], check=True)


@pytest.fixture(scope='session', autouse=True)
def display():
    xvfb = subprocess.Popen(['Xvfb', '-displayfd', '1', '-screen', '0', '1280x800x24', '-nolisten', 'tcp'],
                            stdout=subprocess.PIPE, stderr=subprocess.DEVNULL)
    os.environ['DISPLAY'] = ':' + xvfb.stdout.readline().decode().strip()
    tray = subprocess.Popen(['trayer', '--edge', 'bottom', '--align', 'right', '--widthtype', 'request'],
                            stderr=subprocess.DEVNULL)
    yield
    for proc in (tray, xvfb):
        proc.kill()
        proc.wait()


class Install:
    def __init__(self, tmp):
        self.dir, self.home, self.tmp = tmp / 'install', tmp / 'home', tmp
        with socket.socket() as s:
            s.bind(('127.0.0.1', 0))
            self.port = s.getsockname()[1]
        self.dir.mkdir()
        shutil.copy(EXE, self.dir)
        for name in ('app-1.0', 'runtime-py3'):
            shutil.copytree(STUBS / name, self.dir / name)
        self.write('current.txt', '1.0')
        self.proc = None

    def env(self, **extra):
        env = dict(os.environ, MONO_IOMAP='all', ProgramFiles=str(STUBS / 'ProgramFiles'),
                   PATH='%s:%s' % (STUBS / 'bin', os.environ['PATH']),
                   AIHOT_HOME=str(self.home), AIHOT_PORT=str(self.port))
        env.pop('AIHOT_NO_WINDOW', None)
        env.update(extra)
        return env

    def start(self, **extra):
        out = open(self.tmp / 'launcher.out', 'w')
        self.proc = subprocess.Popen(['mono', 'Launcher.exe'], cwd=self.dir, env=self.env(**extra),
                                     stdout=out, stderr=subprocess.STDOUT)

    def output(self):
        return (self.tmp / 'launcher.out').read_text()

    def read(self, name):
        path = self.dir / name
        return path.read_bytes().decode() if path.exists() else None

    def write(self, name, text):
        (self.dir / name).write_text(text)

    def log(self):
        path = self.home / 'logs' / 'server-console.log'
        return path.read_text(encoding='utf-8-sig') if path.exists() else ''

    def ping(self):
        """The pid of the service answering on the port, or None."""
        try:
            with urllib.request.urlopen('http://127.0.0.1:%d/api/ping' % self.port, timeout=2) as r:
                return json.load(r)['pid']
        except (OSError, ValueError):
            return None

    def post(self, path):
        urllib.request.urlopen(urllib.request.Request('http://127.0.0.1:%d/%s' % (self.port, path),
                                                      method='POST'), timeout=5).close()

    def ready(self):
        """Waits for this boot's last_good.txt and the end of the boot, and returns the service's pid."""
        wait(lambda: self.read('last_good.txt') == '1.0')
        time.sleep(1)
        return wait(self.ping)


@pytest.fixture
def install(tmp_path):
    inst = Install(tmp_path)
    yield inst
    if inst.proc:
        inst.proc.kill()
        inst.proc.wait()
    for proc in Path('/proc').iterdir():  # the services the launcher started run in the install
        try:
            if os.readlink(proc / 'cwd').startswith(str(inst.dir)):
                os.kill(int(proc.name), 9)
        except (OSError, ValueError):
            pass
