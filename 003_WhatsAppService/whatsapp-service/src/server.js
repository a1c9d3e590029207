// CYLATOR WhatsApp daemon: keeps one WhatsApp Web session and sends receipt PDFs through it.
// Started by CYLATOR.WhatsAppService with PORT=3100; answers the Manager and the bridge on loopback.
'use strict';
const http = require('http');
const path = require('path');
const QRCode = require('qrcode');
const puppeteer = require('puppeteer-core');
const { Client, LocalAuth, MessageMedia } = require('whatsapp-web.js');

const PORT = Number(process.env.PORT) || 3100;
const HOST = process.env.HOST || '127.0.0.1';
const DATA_PATH = path.resolve(process.env.WA_DATA_PATH || '.wwebjs_auth');

let client = null;
let state = { status: 'INITIALIZING', qrDataUrl: null, user: null };

function log(message) {
  console.log(`[${new Date().toISOString()}] ${message}`);
}

// Debian's chromium (or any Chrome) from the environment, else the installed Chrome on Windows;
// puppeteer-core downloads no browser.
function browserOptions() {
  const executablePath = process.env.PUPPETEER_EXECUTABLE_PATH || process.env.CHROME_PATH
    || (process.platform === 'win32' ? undefined : '/usr/bin/chromium');
  const args = ['--disable-gpu', '--disable-background-networking', '--disable-component-update',
    '--disable-sync', '--no-first-run'];
  if (process.getuid && process.getuid() === 0) args.push('--no-sandbox');
  return { executablePath, channel: executablePath ? undefined : 'chrome', headless: true, args };
}

function startClient() {
  const c = new Client({
    authStrategy: new LocalAuth({ dataPath: DATA_PATH, clientId: 'cylator' }),
    puppeteer: browserOptions(),
  });
  client = c;
  state = { status: 'INITIALIZING', qrDataUrl: null, user: null };
  const current = () => client === c;

  c.on('qr', async (qr) => {
    const qrDataUrl = await QRCode.toDataURL(qr);
    if (!current() || state.status === 'AUTHENTICATING' || state.status === 'READY') return;
    state = { status: 'QR_READY', qrDataUrl, user: null };
    log('QR code received; waiting for the phone to scan it');
  });
  c.on('authenticated', () => {
    if (!current()) return;
    state = { status: 'AUTHENTICATING', qrDataUrl: null, user: null };
    log('Authenticated');
  });
  c.on('ready', () => {
    if (!current()) return;
    state = { status: 'READY', qrDataUrl: null, user: { pushname: c.info.pushname, phone: c.info.wid.user } };
    log(`Ready as ${c.info.pushname} (+${c.info.wid.user})`);
  });
  c.on('auth_failure', (message) => {
    if (!current()) return;
    state = { status: 'AUTH_FAILURE', qrDataUrl: null, user: null };
    log(`Authentication failed: ${message}`);
  });
  c.on('disconnected', (reason) => {
    if (!current()) return;
    state = { status: 'DISCONNECTED', qrDataUrl: null, user: null };
    log(`Disconnected: ${reason}`);
  });

  c.initialize().catch((err) => {
    if (!current()) return;
    state = { status: 'INIT_FAILED', qrDataUrl: null, user: null };
    log(`Initialize failed: ${err.message}`);
  });
}

// Ends the current session with 'destroy' (restart, keeping the saved session) or 'logout'
// (forgetting it), then starts a new client.
async function replaceClient(end) {
  const old = client;
  client = null;
  if (old) await old[end]().catch((err) => log(`Session ${end} failed: ${err.message}`));
  startClient();
}

// Renders the receipt html to a one-page PDF as wide as the paper and as long as the receipt.
async function renderPdf(html, paperWidthMm) {
  const browser = await puppeteer.launch(browserOptions());
  try {
    const page = await browser.newPage();
    await page.setViewport({ width: Math.round(paperWidthMm * 96 / 25.4), height: 100 });
    await page.setContent(html, { waitUntil: 'load' });
    const heightPx = await page.evaluate(() => Math.ceil(document.documentElement.scrollHeight));
    return Buffer.from(await page.pdf({
      width: `${paperWidthMm}mm`,
      height: `${heightPx + 2}px`,
      printBackground: true,
      margin: { top: 0, right: 0, bottom: 0, left: 0 },
    }));
  } finally {
    await browser.close();
  }
}

async function sendReceipt(body) {
  const digits = String(body.to || '').replace(/\D/g, '');
  if (!digits || !body.html) {
    return [400, { success: false, message: "Both 'to' (phone number) and 'html' are required." }];
  }
  if (state.status !== 'READY') {
    return [503, { success: false, status: state.status, message: `WhatsApp is not ready (${state.status}).` }];
  }
  const paperWidthMm = Number(body.paperWidthMm) > 0 ? Number(body.paperWidthMm) : 80;
  const filename = body.filename || 'Receipt.pdf';
  const pdf = await renderPdf(String(body.html), paperWidthMm);
  const media = new MessageMedia('application/pdf', pdf.toString('base64'), filename);
  const chatId = `${digits}@c.us`;
  const message = await client.sendMessage(chatId, media, { caption: body.caption || undefined });
  log(`Receipt ${filename} sent to ${chatId}`);
  return [200, { success: true, messageId: message.id._serialized, to: chatId, filename }];
}

const routes = {
  'GET /health': async () => [200, { status: 'ok', service: 'cylator-whatsapp', uptime: process.uptime() }],
  'GET /api/status': async () => [200, { status: state.status, isReady: state.status === 'READY', user: state.user }],
  'GET /api/qr': async () => [200, { status: state.status, qrDataUrl: state.qrDataUrl }],
  'POST /api/session/restart': async () => { await replaceClient('destroy'); return [200, { success: true, status: state.status }]; },
  'POST /api/session/logout': async () => { await replaceClient('logout'); return [200, { success: true, status: state.status }]; },
  'POST /api/messages/send-receipt': sendReceipt,
};

function readJson(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (chunk) => chunks.push(chunk));
    req.on('end', () => {
      const text = Buffer.concat(chunks).toString('utf8');
      try { resolve(text ? JSON.parse(text) : {}); } catch { reject(Object.assign(new Error('Body is not valid JSON.'), { statusCode: 400 })); }
    });
    req.on('error', reject);
  });
}

const server = http.createServer(async (req, res) => {
  const route = routes[`${req.method} ${req.url.split('?')[0]}`];
  let code, payload;
  try {
    if (!route) [code, payload] = [404, { success: false, message: `No route ${req.method} ${req.url}` }];
    else [code, payload] = await route(req.method === 'POST' ? await readJson(req) : {});
  } catch (err) {
    log(`${req.method} ${req.url} failed: ${err.stack || err}`);
    [code, payload] = [err.statusCode || 500, { success: false, message: err.message }];
  }
  res.writeHead(code, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(payload));
});

async function shutdown(signal) {
  log(`${signal} received, shutting down`);
  server.close();
  if (client) await client.destroy().catch(() => {});
  process.exit(0);
}
process.on('SIGTERM', () => shutdown('SIGTERM'));
process.on('SIGINT', () => shutdown('SIGINT'));

server.listen(PORT, HOST, () => {
  log(`WhatsApp daemon listening on http://${HOST}:${PORT} (session data in ${DATA_PATH})`);
  startClient();
});
