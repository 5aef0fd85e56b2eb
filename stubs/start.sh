#!/bin/sh
# Starts the launcher on Linux under Mono, with the same arguments (none, --stop, --manager, --portable).
# The stand-ins for node.exe, cmd.exe and Chrome come first on PATH, and the browser stand-in stands where
# FindChromiumBrowser looks under Mono: a plain file at the name that holds backslashes, which File.Exists
# tests, and the script at the name with slashes, which Mono starts. Needs a display (DISPLAY, or xvfb-run -a).
here=$(cd "$(dirname "$0")" && pwd)
data=${XDG_DATA_HOME:-$HOME/.local/share}
mkdir -p "$data/Google/Chrome/Application"
touch "$data/Google\\Chrome\\Application\\chrome.exe"
ln -sf "$here/bin/chrome.exe" "$data/Google/Chrome/Application/chrome.exe"
PATH="$here/bin:$PATH" exec mono "$here/../src/github_desktop/bin/Debug/net48/GitHubBackupManager.exe" "$@"
