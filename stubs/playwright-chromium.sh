#!/bin/sh
# Stands in for Playwright's own Chromium download ("playwright install chromium"), whose host
# can't be reached here. Puts Debian's chromium (/usr/bin/chromium, apt-get install chromium)
# where Playwright looks for its build: PLAYWRIGHT_BROWSERS_PATH (default: Playwright's own
# ~/.cache/ms-playwright)/chromium-<revision>/chrome-linux64/chrome, for each revision named by
# a browsers.json of the Microsoft.Playwright package (NuGet cache and build outputs). Then runs
# the given command, if any, with PLAYWRIGHT_BROWSERS_PATH set.
#
#   stubs/playwright-chromium.sh [command ...]
#
# TALVATOR_CHROMIUM_FLAGS: extra chromium flags for every launch (e.g. --headless=new).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
export PLAYWRIGHT_BROWSERS_PATH="${PLAYWRIGHT_BROWSERS_PATH:-$HOME/.cache/ms-playwright}"
[ -x /usr/bin/chromium ] || { echo "no /usr/bin/chromium: apt-get install -y chromium" >&2; exit 1; }

revisions=$( { ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/microsoft.playwright/*/.playwright/package/browsers.json 2>/dev/null || true
               find "$root" -maxdepth 8 -path '*/bin/*/.playwright/package/browsers.json' 2>/dev/null; } |
             while read -r json; do
               grep -A1 '"name": "chromium"' "$json" | sed -n 's/.*"revision": "\([0-9]*\)".*/\1/p'
             done | sort -u)
[ -n "$revisions" ] || { echo "no Microsoft.Playwright browsers.json found: build the Studio first" >&2; exit 1; }

for rev in $revisions; do
  dir="$PLAYWRIGHT_BROWSERS_PATH/chromium-$rev/chrome-linux64"
  mkdir -p "$dir"
  printf '#!/bin/sh\nexec /usr/bin/chromium $TALVATOR_CHROMIUM_FLAGS "$@"\n' > "$dir/chrome"
  chmod +x "$dir/chrome"
done

[ $# -eq 0 ] || exec "$@"
