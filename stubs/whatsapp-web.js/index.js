// A stand-in for WhatsApp Web and the whatsapp-web.js client that drives it. It has only the
// members the daemon (003_WhatsAppService/whatsapp-service/src/server.js) calls, opens no browser
// and reaches no network. Without a saved session it shows a random pairing code as 'qr' and,
// WA_STUB_PAIR_DELAY_MS later (default 3000), pairs as if a phone scanned it. Sent messages land
// in <dataPath>/outbox as <id>.json beside the attached file.
'use strict';
const { EventEmitter } = require('events');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

class LocalAuth {
  constructor({ dataPath, clientId } = {}) {
    this.dataPath = path.resolve(dataPath || './.wwebjs_auth/');
    this.sessionDir = path.join(this.dataPath, clientId ? `session-${clientId}` : 'session');
    this.sessionFile = path.join(this.sessionDir, 'session.json');
  }
}

class MessageMedia {
  constructor(mimetype, data, filename) {
    this.mimetype = mimetype;
    this.data = data; // base64
    this.filename = filename;
  }
}

class Client extends EventEmitter {
  constructor({ authStrategy = new LocalAuth() } = {}) {
    super();
    this.authStrategy = authStrategy;
    this.info = null;
    this._timer = null;
  }

  async initialize() {
    const auth = this.authStrategy;
    if (fs.existsSync(auth.sessionFile)) {
      let session;
      try {
        session = JSON.parse(fs.readFileSync(auth.sessionFile, 'utf8'));
      } catch (err) {
        this.emit('auth_failure', `Saved session is unreadable: ${err.message}`);
        return;
      }
      this._open(session);
      return;
    }
    const code = crypto.randomBytes(24).toString('base64');
    this.emit('qr', code);
    const delay = Number(process.env.WA_STUB_PAIR_DELAY_MS ?? 3000);
    this._timer = setTimeout(() => {
      this._timer = null;
      const session = {
        pushname: process.env.WA_STUB_PUSHNAME || 'CYLATOR Store Phone',
        user: process.env.WA_STUB_PHONE || '94770000000',
        pairedWith: code,
        pairedAt: new Date().toISOString(),
      };
      fs.mkdirSync(auth.sessionDir, { recursive: true });
      fs.writeFileSync(auth.sessionFile, JSON.stringify(session, null, 2));
      this._open(session);
    }, delay);
  }

  _open(session) {
    this.info = { pushname: session.pushname, wid: { user: session.user, _serialized: `${session.user}@c.us` } };
    this.emit('authenticated', session);
    this.emit('ready');
  }

  async sendMessage(chatId, content, options = {}) {
    if (!this.info) throw new Error('Client is not ready');
    if (!/^\d+@c\.us$/.test(chatId)) throw new Error(`Invalid chat id: ${chatId}`);
    const id = `true_${chatId}_${crypto.randomBytes(10).toString('hex').toUpperCase()}`;
    const outbox = path.join(this.authStrategy.dataPath, 'outbox');
    fs.mkdirSync(outbox, { recursive: true });
    const message = { id, from: this.info.wid._serialized, to: chatId, timestamp: Math.floor(Date.now() / 1000) };
    if (content instanceof MessageMedia) {
      const file = `${id}-${path.basename(content.filename || 'file')}`;
      fs.writeFileSync(path.join(outbox, file), Buffer.from(content.data, 'base64'));
      Object.assign(message, { type: 'document', mimetype: content.mimetype, filename: content.filename, file, caption: options.caption });
    } else {
      Object.assign(message, { type: 'chat', body: String(content) });
    }
    fs.writeFileSync(path.join(outbox, `${id}.json`), JSON.stringify(message, null, 2));
    return { id: { _serialized: id }, timestamp: message.timestamp };
  }

  async logout() {
    await this.destroy();
    fs.rmSync(this.authStrategy.sessionDir, { recursive: true, force: true });
    this.emit('disconnected', 'LOGOUT');
  }

  async destroy() {
    clearTimeout(this._timer);
    this._timer = null;
    this.info = null;
  }
}

module.exports = { Client, LocalAuth, MessageMedia };
