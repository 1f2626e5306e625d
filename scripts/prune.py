#!/usr/bin/env python3
"""Build helper: rebuilds the <Compile Remove> list of a csproj.
Usage: python3 scripts/prune.py path/to/X.csproj [--keep-existing]
Starts from no removals (unless --keep-existing), builds, removes every file that has an error,
repeats until the build is clean. Lines between <!-- BEGIN LEFT OUT --> and <!-- END LEFT OUT --> are rewritten.
Files listed in <proj_dir>/.pin (one relative path a line) are never removed: their errors are printed instead."""
import os, re, subprocess, sys
proj = os.path.abspath(sys.argv[1]); d = os.path.dirname(proj)
keep = '--keep-existing' in sys.argv
txt = open(proj).read()
B, E = '<!-- BEGIN LEFT OUT -->', '<!-- END LEFT OUT -->'
if B not in txt:
    txt = txt.replace('</Project>', '  <ItemGroup>\n    %s\n    %s\n  </ItemGroup>\n</Project>' % (B, E))
def current(t):
    seg = t[t.index(B):t.index(E)]
    return re.findall(r'<Compile Remove="([^"]+)"', seg)
def write(files):
    global txt
    txt = open(proj).read()
    if B not in txt:
        txt = txt.replace('</Project>', '  <ItemGroup>\n    %s\n    %s\n  </ItemGroup>\n</Project>' % (B, E))
    pre, post = txt[:txt.index(B) + len(B)], txt[txt.index(E):]
    body = ''.join('\n    <Compile Remove="%s" />' % f for f in sorted(set(files)))
    txt = pre + body + '\n    ' + post
    open(proj, 'w').write(txt)
pins = set()
if os.path.exists(os.path.join(d, '.pin')):
    pins = {l.strip() for l in open(os.path.join(d, '.pin')) if l.strip()}
removed = set(current(txt)) if keep else set()
write(removed)
for rnd in range(40):
    r = subprocess.run(['dotnet', 'build', proj, '--no-restore', '-v', 'q', '-clp:NoSummary'], capture_output=True, text=True)
    out = r.stdout + r.stderr
    errs = [l for l in out.splitlines() if ': error ' in l]
    if not errs:
        print('clean after round', rnd, 'removed', len(removed)); break
    bad = set(); pinned_errs = []
    for l in errs:
        m = re.match(r'\s*(/[^(]+)\(\d+,\d+\): error', l)
        if not m: print('UNPLACED', l); continue
        p = os.path.relpath(m.group(1), d)
        if p.startswith('..'): print('OUTSIDE', l); continue
        if p in pins: pinned_errs.append(l); continue
        bad.add(p)
    if pinned_errs and not bad:
        print('\n'.join(sorted(set(pinned_errs)))); print('pinned files have errors'); sys.exit(1)
    if not bad:
        print(out[-3000:]); sys.exit(1)
    removed |= bad
    print('round', rnd, 'errors', len(errs), 'removing', len(bad), 'total', len(removed), flush=True)
    write(removed)
