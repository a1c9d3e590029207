// Tests of the WhatsApp daemon (003_WhatsAppService/whatsapp-service/src/server.js), run as its own
// process on a free loopback port, with stubs/whatsapp-web.js standing in for WhatsApp Web.
'use strict';
const { describe, it, before, after } = require('node:test');
const assert = require('node:assert/strict');
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const net = require('node:net');
const os = require('node:os');
const path = require('node:path');

const SERVER = path.join(__dirname, '..', '..', '003_WhatsAppService', 'whatsapp-service', 'src', 'server.js');

function freePort() {
  return new Promise((resolve, reject) => {
    const probe = net.createServer().once('error', reject);
    probe.listen(0, '127.0.0.1', () => { const { port } = probe.address(); probe.close(() => resolve(port)); });
  });
}

async function waitFor(check, timeoutMs = 15000) {
  const end = Date.now() + timeoutMs;
  for (;;) {
    const value = await check().catch(() => undefined);
    if (value) return value;
    if (Date.now() > end) throw new Error('timed out waiting');
    await new Promise((r) => setTimeout(r, 100));
  }
}

// Starts the daemon; returns helpers to call it, its data path, and stop().
async function startDaemon(pairDelayMs) {
  const port = await freePort();
  const dataPath = fs.mkdtempSync(path.join(os.tmpdir(), 'wa-test-'));
  const child = spawn(process.execPath, [SERVER], {
    cwd: path.dirname(path.dirname(SERVER)),
    env: { ...process.env, PORT: String(port), WA_DATA_PATH: dataPath, WA_STUB_PAIR_DELAY_MS: String(pairDelayMs) },
    stdio: ['ignore', 'pipe', 'pipe'],
  });
  let output = '';
  child.stdout.on('data', (d) => { output += d; });
  child.stderr.on('data', (d) => { output += d; });
  const base = `http://127.0.0.1:${port}`;
  const call = async (method, route, body) => {
    const res = await fetch(base + route, {
      method,
      headers: body ? { 'Content-Type': 'application/json' } : {},
      body: body ? JSON.stringify(body) : undefined,
    });
    return { code: res.status, json: await res.json() };
  };
  const daemon = {
    dataPath,
    call,
    status: async () => (await call('GET', '/api/status')).json,
    waitStatus: (wanted) => waitFor(async () => { const s = await daemon.status(); return s.status === wanted && s; }),
    outbox: () => { try { return fs.readdirSync(path.join(dataPath, 'outbox')); } catch { return []; } },
    stop: async () => {
      if (child.exitCode === null) {
        const exited = new Promise((r) => child.once('exit', r));
        child.kill('SIGTERM');
        const timer = setTimeout(() => child.kill('SIGKILL'), 5000);
        await exited;
        clearTimeout(timer);
      }
      fs.rmSync(dataPath, { recursive: true, force: true });
    },
    output: () => output,
  };
  await waitFor(async () => (await call('GET', '/health')).code === 200, 10000)
    .catch((err) => { child.kill('SIGKILL'); throw new Error(`${err.message}; daemon said:\n${output}`); });
  return daemon;
}

const RECEIPT_HTML = `<html><body style="font-family:monospace;font-size:11px;margin:2mm">
<div>CYLATOR DEMO STORE</div><div>Bill: TEST-WA-001</div>
<div>Sample Product 1 x1 1000.00</div><div>Sample Product 2 x2 500.00</div><div>NET TOTAL 1500.00</div>
</body></html>`;

describe('daemon that pairs after a short delay', () => {
  let daemon;
  let firstQr;
  before(async () => { daemon = await startDaemon(700); });
  after(() => daemon.stop());

  it('shows a QR image while unpaired, then READY with the paired phone', async () => {
    const qr = await waitFor(async () => {
      const { json } = await daemon.call('GET', '/api/qr');
      return json.status === 'QR_READY' && json;
    });
    assert.match(qr.qrDataUrl, /^data:image\/png;base64,/);
    const png = Buffer.from(qr.qrDataUrl.split(',')[1], 'base64');
    assert.equal(png.subarray(1, 4).toString(), 'PNG');
    firstQr = qr.qrDataUrl;

    const ready = await daemon.waitStatus('READY');
    assert.equal(ready.isReady, true);
    assert.equal(ready.user.phone, '94770000000');
    assert.ok(ready.user.pushname);
    assert.equal((await daemon.call('GET', '/api/qr')).json.qrDataUrl, null);
  });

  it('answers 400 for a receipt without a number or without html', async () => {
    for (const body of [{ html: RECEIPT_HTML }, { to: ' + - ', html: RECEIPT_HTML }, { to: '94771234567' }]) {
      const { code, json } = await daemon.call('POST', '/api/messages/send-receipt', body);
      assert.equal(code, 400, JSON.stringify(body));
      assert.equal(json.success, false);
    }
    assert.deepEqual(daemon.outbox(), []);
  });

  it('sends a receipt as a PDF of the paper width to the number chat', async () => {
    const { code, json } = await daemon.call('POST', '/api/messages/send-receipt', {
      to: '+94 77 123-4567', html: RECEIPT_HTML, paperWidthMm: 58, filename: 'Receipt-TEST-WA-001.pdf', caption: 'Thank you!',
    });
    assert.equal(code, 200, JSON.stringify(json));
    assert.equal(json.success, true);
    const message = JSON.parse(fs.readFileSync(path.join(daemon.dataPath, 'outbox', `${json.messageId}.json`), 'utf8'));
    assert.equal(message.to, '94771234567@c.us');
    assert.equal(message.caption, 'Thank you!');
    assert.equal(message.mimetype, 'application/pdf');
    assert.equal(message.filename, 'Receipt-TEST-WA-001.pdf');

    const pdf = path.join(daemon.dataPath, 'outbox', message.file);
    const text = execFileSync('pdftotext', ['-layout', pdf, '-'], { encoding: 'utf8' });
    for (const line of ['CYLATOR DEMO STORE', 'Sample Product 2 x2 500.00', 'NET TOTAL 1500.00']) assert.ok(text.includes(line), text);
    const info = execFileSync('pdfinfo', [pdf], { encoding: 'utf8' });
    assert.match(info, /Pages:\s+1\n/);
    const widthPt = Number(/Page size:\s+([\d.]+) x/.exec(info)[1]);
    assert.ok(Math.abs(widthPt - 58 / 25.4 * 72) < 1, info);
  });

  it('logs out to a new QR, forgetting the session, and pairs again', async () => {
    const { code } = await daemon.call('POST', '/api/session/logout');
    assert.equal(code, 200);
    const json = await waitFor(async () => { const r = await daemon.call('GET', '/api/qr'); return r.json.status === 'QR_READY' && r.json; });
    assert.equal(fs.existsSync(path.join(daemon.dataPath, 'session-cylator')), false);
    assert.match(json.qrDataUrl, /^data:image\/png;base64,/);
    assert.notEqual(json.qrDataUrl, firstQr);
    await daemon.waitStatus('READY');
  });
});

describe('daemon that is not paired', () => {
  let daemon;
  before(async () => { daemon = await startDaemon(60000); });
  after(() => daemon.stop());

  it('refuses receipts while not READY, QR_READY or after a failed session resume', async () => {
    const body = { to: '94771234567', html: RECEIPT_HTML };
    await daemon.waitStatus('QR_READY');
    let res = await daemon.call('POST', '/api/messages/send-receipt', body);
    assert.equal(res.code, 503);
    assert.equal(res.json.status, 'QR_READY');

    const sessionDir = path.join(daemon.dataPath, 'session-cylator');
    fs.mkdirSync(sessionDir, { recursive: true });
    fs.writeFileSync(path.join(sessionDir, 'session.json'), '{ broken');
    await daemon.call('POST', '/api/session/restart');
    assert.equal((await daemon.waitStatus('AUTH_FAILURE')).isReady, false);
    res = await daemon.call('POST', '/api/messages/send-receipt', body);
    assert.equal(res.code, 503);
    assert.deepEqual(daemon.outbox(), []);
  });

  it('restart re-initializes the session with a new pairing code', async () => {
    fs.rmSync(path.join(daemon.dataPath, 'session-cylator'), { recursive: true, force: true });
    await daemon.call('POST', '/api/session/restart');
    const first = await waitFor(async () => (await daemon.call('GET', '/api/qr')).json.qrDataUrl);
    const { code, json } = await daemon.call('POST', '/api/session/restart');
    assert.equal(code, 200, JSON.stringify(json));
    const second = await waitFor(async () => (await daemon.call('GET', '/api/qr')).json.qrDataUrl);
    assert.notEqual(second, first);
  });
});
