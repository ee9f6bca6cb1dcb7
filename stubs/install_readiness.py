# Stand-in for the product's install_readiness.py, which this source does not hold. The installer runs it with the
# bundled Python (python.exe -B -X utf8 install_readiness.py, in the package folder) and reads one JSON document
# from its output: schema 1, read_only true, the list of blockers, and webview2.status, where MISSING is the one
# blocker an install may still repair. It only reads: the Windows version and architecture, and the machine-wide
# WebView2 Runtime registration that the installer itself reads (HKLM, 32- and 64-bit views, value "pv").
import json
import platform
import sys

WEBVIEW2_KEY = r"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"


def windows_10_or_11_x64():
    return sys.platform == "win32" and sys.getwindowsversion().major >= 10 and platform.machine().upper() in ("AMD64", "ARM64")


def webview2():
    try:
        import winreg
    except ImportError:
        return {"status": "UNCONFIRMED", "version": None}
    for view in (winreg.KEY_WOW64_32KEY, winreg.KEY_WOW64_64KEY):
        try:
            key = winreg.OpenKey(winreg.HKEY_LOCAL_MACHINE, WEBVIEW2_KEY, 0, winreg.KEY_READ | view)
        except FileNotFoundError:
            continue
        with key:
            try:
                version = str(winreg.QueryValueEx(key, "pv")[0])
            except FileNotFoundError:
                version = ""
        parts = version.split(".")
        # The first key found decides, as in the installer: a version above 0.0.0.0 is present, anything else unconfirmed.
        if 2 <= len(parts) <= 4 and all(part.isdigit() for part in parts) and any(int(part) for part in parts):
            return {"status": "PRESENT", "version": version}
        return {"status": "UNCONFIRMED", "version": version}
    return {"status": "MISSING", "version": None}


report = {"schema": 1, "read_only": True, "windows_10_or_11_x64": windows_10_or_11_x64(), "webview2": webview2(), "blockers": []}
if not report["windows_10_or_11_x64"]:
    report["blockers"].append("WINDOWS_10_OR_11_X64_REQUIRED")
if report["webview2"]["status"] != "PRESENT":
    report["blockers"].append("WEBVIEW2_RUNTIME_REQUIRED_OR_UNCONFIRMED")
print(json.dumps(report))
