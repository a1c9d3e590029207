#!/usr/bin/env node
// A stand-in for the cloud that authorizes terminal registration and renaming.
// It keeps its own ECDSA P-256 key pair (made on first use) in $CLOUD_STUB_DIR or stubs/cloud/.keys/,
// signs the bridge's challenges with it, and checks a terminal's proof against the terminal's key.
// Signatures: ECDSA P-256, SHA-256, IEEE P1363 (r||s), base64, over the UTF-8 lines joined by "\n".
//
//   node cloud.js public-key                                  print the key for TerminalSecurity:AuthorizationPublicKey
//   node cloud.js register BRANCH CODE NAME [AUTHORIZATION]   stdin: /terminal/registration-challenge reply; prints the /terminal/register body
//   node cloud.js rename NEW_NAME [AUTHORIZATION]             stdin: /terminal/rename-challenge reply; prints the /terminal/rename body
//   node cloud.js verify-proof TERMINAL_PUBLIC_KEY [CHALLENGE] stdin: /terminal/proof reply; prints "valid" (exit 0) or "invalid" (exit 1)
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const keyDir = process.env.CLOUD_STUB_DIR || path.join(__dirname, '.keys');
const keyFile = path.join(keyDir, 'cloud-private-key.pem');

function privateKey() {
  if (!fs.existsSync(keyFile)) {
    const { privateKey: created } = crypto.generateKeyPairSync('ec', { namedCurve: 'prime256v1' });
    fs.mkdirSync(keyDir, { recursive: true });
    fs.writeFileSync(keyFile, created.export({ type: 'pkcs8', format: 'pem' }), { mode: 0o600 });
  }
  return crypto.createPrivateKey(fs.readFileSync(keyFile));
}

function publicKeyBase64() {
  return crypto.createPublicKey(privateKey()).export({ type: 'spki', format: 'der' }).toString('base64');
}

function message(purpose, fields) {
  return Buffer.from([purpose, ...fields.map(String)].join('\n'), 'utf8');
}

function sign(purpose, fields) {
  return crypto.sign('sha256', message(purpose, fields), { key: privateKey(), dsaEncoding: 'ieee-p1363' }).toString('base64');
}

function readStdinJson() {
  const text = fs.readFileSync(0, 'utf8');
  const reply = JSON.parse(text);
  if (reply.success === false) {
    throw new Error('the bridge refused: ' + (reply.message || text));
  }
  return reply;
}

function fail(text) {
  process.stderr.write(text + '\n');
  process.exit(2);
}

const [command, ...args] = process.argv.slice(2);
const issuedAtUtc = new Date().toISOString().replace(/\.\d+Z$/, 'Z');

if (command === 'public-key') {
  console.log(publicKeyBase64());
} else if (command === 'register') {
  const [branch, code, name, authorization = crypto.randomUUID()] = args;
  if (!branch || !code || !name) fail('usage: cloud.js register BRANCH CODE NAME [AUTHORIZATION] < challenge.json');
  const challenge = readStdinJson();
  const request = {
    branchLocationRecID: Number(branch),
    authorizationID: authorization,
    terminalCode: code,
    terminalName: name,
    registrationChallenge: challenge.registrationChallenge,
    issuedAtUtc,
    expiresAtUtc: challenge.expiresAtUtc
  };
  request.signature = sign('CYLATOR-TERMINAL-REGISTRATION-V1', [request.branchLocationRecID, request.authorizationID,
    request.terminalCode, request.terminalName, request.registrationChallenge, request.issuedAtUtc, request.expiresAtUtc]);
  console.log(JSON.stringify(request));
} else if (command === 'rename') {
  const [newName, authorization = crypto.randomUUID()] = args;
  if (!newName) fail('usage: cloud.js rename NEW_NAME [AUTHORIZATION] < rename-challenge.json');
  const challenge = readStdinJson();
  const request = {
    branchLocationRecID: challenge.branchLocationRecID,
    authorizationID: authorization,
    terminalUID: challenge.terminalUID,
    terminalCode: challenge.terminalCode,
    currentTerminalName: challenge.currentTerminalName,
    newTerminalName: newName,
    renameChallenge: challenge.renameChallenge,
    issuedAtUtc,
    expiresAtUtc: challenge.expiresAtUtc
  };
  request.signature = sign('CYLATOR-TERMINAL-RENAME-V1', [request.branchLocationRecID, request.authorizationID,
    request.terminalUID, request.terminalCode, request.currentTerminalName, request.newTerminalName,
    request.renameChallenge, request.issuedAtUtc, request.expiresAtUtc]);
  console.log(JSON.stringify(request));
} else if (command === 'verify-proof') {
  const [terminalKey, expectedChallenge] = args;
  if (!terminalKey) fail('usage: cloud.js verify-proof TERMINAL_PUBLIC_KEY [CHALLENGE] < proof.json');
  const proof = readStdinJson();
  const key = crypto.createPublicKey({ key: Buffer.from(terminalKey, 'base64'), format: 'der', type: 'spki' });
  const valid = (expectedChallenge === undefined || proof.challenge === expectedChallenge) &&
    crypto.verify('sha256', message('CYLATOR-TERMINAL-PROOF-V1', [proof.branchLocationRecID, proof.terminalUID,
      proof.terminalCode, proof.challenge]), { key, dsaEncoding: 'ieee-p1363' }, Buffer.from(proof.signature || '', 'base64'));
  console.log(valid ? 'valid' : 'invalid');
  process.exit(valid ? 0 : 1);
} else {
  fail('usage: cloud.js public-key | register BRANCH CODE NAME [AUTHORIZATION] | rename NEW_NAME [AUTHORIZATION] | verify-proof TERMINAL_PUBLIC_KEY [CHALLENGE]');
}
