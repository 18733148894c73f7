"""One short test a job of ../shared/DESIGN.md, end to end through the built Launcher.exe."""
import os
import shutil
import subprocess
import sys
import time

from conftest import STUBS, click, wait, window, xdotool

BROKEN = 'def main(argv):\n    return 7\n'


def test_start_boots_the_service_and_opens_the_window(install):
    install.start()
    install.ready()
    assert 'serving on http://127.0.0.1:%d/' % install.port in install.log()
    wait(lambda: 'msedge --app=http://127.0.0.1:%d/ --window-size=1400,900' % install.port in install.output())


def test_no_window_setting_opens_no_window(install):
    install.start(AIHOT_NO_WINDOW='1')
    install.ready()
    time.sleep(2)
    assert 'msedge' not in install.output()


def test_a_running_service_is_reused(install):
    code = str(STUBS / 'app-1.0')
    service = subprocess.Popen([sys.executable, '-c', 'import sys; sys.path.insert(0, %r); from app.cli import main; '
                                'sys.exit(main(["serve"]))' % code], env=install.env(), stderr=subprocess.DEVNULL)
    try:
        pid = wait(install.ping)
        install.start()
        wait(lambda: 'msedge --app=' in install.output())
        assert install.ping() == pid == service.pid
        assert install.read('last_good.txt') is None and install.log() == ''
    finally:
        service.kill()


def test_port_held_by_another_program(install):
    other = subprocess.Popen([sys.executable, '-m', 'http.server', str(install.port), '--bind', '127.0.0.1'],
                             stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    try:
        wait(lambda: subprocess.run(['curl', '-s', 'http://127.0.0.1:%d/' % install.port]).returncode == 0)
        install.start()
        window('端口 %d 被另一个程序占用，可能是上次没有完全退出的知乎运营ai员工。' % install.port)
        click('查看日志')
        wait(lambda: 'explorer %s' % (install.home / 'logs') in install.output())
        click('关闭旧进程并重试')
        other.wait(timeout=10)
        install.ready()
    finally:
        other.kill()


def test_broken_install_shows_the_error_and_retries(install):
    os.remove(install.dir / 'current.txt')
    install.start()
    window('安装不完整：找不到 current.txt，请重新解压安装包。详情见日志。')
    install.write('current.txt', '9.9')
    click('重试')
    window('安装不完整：缺少 app-9.9 或运行环境，请重新解压安装包。详情见日志。')
    install.write('current.txt', '1.0')
    click('重试')
    install.ready()


def test_failed_version_rolls_back_to_the_previous_one(install):
    shutil.copytree(install.dir / 'app-1.0', install.dir / 'app-2.0')
    (install.dir / 'app-2.0' / 'app' / 'cli.py').write_text(BROKEN)
    install.write('current.txt', '2.0')
    install.write('previous.txt', '1.0')
    install.start()
    install.ready()
    assert (install.read('bad.txt'), install.read('current.txt'), install.read('previous.txt')) == ('2.0\r\n', '1.0', '')


def test_failed_version_without_a_previous_one_shows_the_error(install):
    (install.dir / 'app-1.0' / 'app' / 'cli.py').write_text(BROKEN)
    install.start()
    window('后台启动后退出了（代码 7）。详情见日志。')
    assert install.read('bad.txt') is None and install.read('current.txt') == '1.0'


def test_restart_request_boots_the_service_again(install):
    install.start(AIHOT_NO_WINDOW='1')
    first = install.ready()
    asked = time.time()
    install.post('api/app/restart')
    wait(lambda: install.ping() not in (None, first))
    assert time.time() - asked < 2.5, 'booted at once, not after the 3 s pause of a crash'
    assert install.log().count('serving on') == 2


def test_crashes_restart_the_service_three_times_in_ten_minutes(install):
    install.start(AIHOT_NO_WINDOW='1')
    pid = install.ready()
    for _ in range(3):
        os.remove(install.dir / 'last_good.txt')
        os.kill(pid, 9)
        pid = install.ready()
    os.kill(pid, 9)
    time.sleep(6)
    assert install.ping() is None and install.proc.poll() is None
    assert install.log().count('serving on') == 4


def test_shutdown_request_ends_the_launcher(install):
    install.start(AIHOT_NO_WINDOW='1')
    install.ready()
    install.post('api/app/shutdown')
    assert install.proc.wait(timeout=15) == 0


def test_tray_menu(install):
    install.start()
    install.ready()
    wait(lambda: install.output().count('msedge --app=') == 1)
    panel = xdotool('search', '--name', '^panel$')[0]
    icon = ['mousemove', '--window', panel, '13', '13']

    def menu(item_y):
        before = set(xdotool('search', '--onlyvisible', '--name', ''))
        xdotool(*icon, 'click', '3')
        # The menu, not the icon's tooltip: a new window taller than a line.
        popup = wait(lambda: [w for w in set(xdotool('search', '--onlyvisible', '--name', '')) - before
                              if int(dict(f.split('=') for f in xdotool('getwindowgeometry', '--shell', w))['HEIGHT']) > 50])[0]
        xdotool('mousemove', '--window', popup, '60', str(item_y), 'click', '1')

    xdotool(*icon, 'click', '--repeat', '2', '--delay', '100', '1')
    wait(lambda: install.output().count('msedge --app=') == 2)
    menu(12)
    wait(lambda: install.output().count('msedge --app=') == 3)
    menu(34)
    wait(lambda: 'explorer %s\n' % install.home in install.output())
    menu(56)
    wait(lambda: 'explorer %s\n' % (install.home / 'logs') in install.output())
    menu(85)
    assert install.proc.wait(timeout=20) == 0
    assert install.ping() is None
