// The WhatsApp service from the install folder (./build.sh install): it runs the daemon on 3100
// and ends it when the service stops.
'use strict';
const { it } = require('node:test');
const assert = require('node:assert/strict');
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');

const SERVICE = path.join(__dirname, '..', '..', 'out', 'install', 'CYLATOR.WhatsAppService');

it('supervises the daemon on port 3100 and ends it on stop', async () => {
  const dataPath = fs.mkdtempSync(path.join(os.tmpdir(), 'wa-service-'));
  const service = spawn(SERVICE, [], { env: { ...process.env, WA_DATA_PATH: dataPath }, stdio: 'ignore' });
  try {
    let health;
    for (let attempt = 0; attempt < 150 && !health; attempt++) {
      await new Promise((r) => setTimeout(r, 100));
      health = await fetch('http://127.0.0.1:3100/health').then((res) => res.json(), () => undefined);
    }
    assert.equal(health.status, 'ok');
    const daemons = () => execFileSync('ps', ['-o', 'pid=,args=', '--ppid', String(service.pid)]).toString();
    assert.match(daemons(), /whatsapp-service\/src\/server\.js/);

    const exited = new Promise((r) => service.once('exit', r));
    service.kill('SIGTERM');
    await exited;
    await assert.rejects(fetch('http://127.0.0.1:3100/health'));
  } finally {
    service.kill('SIGKILL');
    fs.rmSync(dataPath, { recursive: true, force: true });
  }
});
