// Stand-in, on this machine, for three servers the plug-in talks to and that can't be had here:
// - the WhatsApp gateway: a Socket.IO session per account (events start, logout; connection,
//   message) and its HTTP routes /send, /group and /media, plus /message and /sent to try it;
// - the inbox web app's upload (/Inbox/UploadFile/ConvertBase64ToFile, /upload, /file);
// - the chatbot (/bot).
// No WhatsApp number is reached: a send is kept, listed at GET /sent and echoed back.
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { Server } = require('socket.io');

const port = Number(process.env.PORT || 3000);
const uploadDir = process.env.UPLOAD_DIR || path.join(__dirname, 'upload');
fs.mkdirSync(uploadDir, { recursive: true });

const sessions = new Map(); // token -> { socket, user }
const sent = [];
const groups = new Map(); // jid -> { subject, desc }
const bot = [];

function reply(res, status, data, type = 'application/json') {
  res.writeHead(status, { 'Content-Type': type });
  res.end(Buffer.isBuffer(data) ? data : JSON.stringify(data));
}

function readJson(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => {
      try {
        resolve(chunks.length ? JSON.parse(Buffer.concat(chunks).toString()) : {});
      } catch (e) {
        reject(e);
      }
    });
  });
}

// The echo of a send, as the gateway reports a message this number sent.
function echo(token, send) {
  const jid = `${send.to}@s.whatsapp.net`;
  let messageType, message;
  if (send.type === 'text') {
    // A text holding a link arrives as extendedTextMessage, as WhatsApp sends it with a preview.
    messageType = /https?:\/\//.test(send.body) ? 'extendedTextMessage' : 'conversation';
    message = messageType === 'conversation' ? { conversation: send.body } : { extendedTextMessage: { text: send.body } };
  } else if (send.type === 'image' || send.type === 'video') {
    messageType = `${send.type}Message`;
    message = { [messageType]: { url: send.body, caption: send.caption } };
  } else {
    messageType = 'documentMessage';
    message = { documentMessage: { url: send.body, caption: send.caption, fileName: send.fileName } };
  }
  return {
    token, id: jid, pushName: sessions.get(token).user.name, messageType,
    key: { remoteJid: jid, fromMe: true, id: crypto.randomBytes(8).toString('hex').toUpperCase() },
    message,
  };
}

function mediaOf(content) {
  if (!content) return null;
  for (const type of ['imageMessage', 'videoMessage', 'audioMessage', 'documentMessage', 'stickerMessage']) {
    if (content[type]) return content[type];
  }
  return content.documentWithCaptionMessage ? mediaOf(content.documentWithCaptionMessage.message) : null;
}

async function readMedia(url) {
  if (/^https?:\/\//.test(url)) {
    const response = await fetch(url);
    if (!response.ok) throw new Error(`${url}: ${response.status}`);
    return { mimetype: response.headers.get('content-type'), bytes: Buffer.from(await response.arrayBuffer()) };
  }
  return { mimetype: null, bytes: fs.readFileSync(url) };
}

const mimeTypes = { '.png': 'image/png', '.jpg': 'image/jpeg', '.jpeg': 'image/jpeg', '.mp4': 'video/mp4', '.pdf': 'application/pdf' };

async function route(req, res) {
  const [, first, ...rest] = req.url.split('?')[0].split('/').map(decodeURIComponent);
  const key = `${req.method} /${first}`;
  if (key === 'POST /message') {
    const session = sessions.get(rest[0]);
    if (!session) return reply(res, 404, { status: false, message: 'no such session' });
    session.socket.emit('message', { ...(await readJson(req)), token: rest[0] });
    return reply(res, 200, { status: true });
  }
  if (key === 'POST /send') {
    const send = await readJson(req);
    if (!sessions.has(rest[0])) return reply(res, 404, { status: false, message: 'no such session' });
    if (!/^\d+$/.test(send.to || '')) return reply(res, 400, { status: false, message: `invalid number: ${send.to}` });
    sent.push({ token: rest[0], ...send });
    sessions.get(rest[0]).socket.emit('message', echo(rest[0], send));
    return reply(res, 200, { status: true });
  }
  if (key === 'GET /sent') return reply(res, 200, sent);
  if (key === 'POST /group') {
    groups.set(rest[0], await readJson(req));
    return reply(res, 200, { status: true });
  }
  if (key === 'GET /group') return reply(res, 200, { data: groups.get(rest[1]) || null });
  if (key === 'POST /media') {
    const media = mediaOf((await readJson(req)).message);
    if (!media || !media.url) return reply(res, 404, { status: false, message: 'no media' });
    try {
      const { mimetype, bytes } = await readMedia(media.url);
      return reply(res, 200, { mimetype: media.mimetype || mimetype, data: bytes.toString('base64') });
    } catch (e) {
      return reply(res, 404, { status: false, message: e.message });
    }
  }
  if (key === 'POST /Inbox' && rest.join('/') === 'UploadFile/ConvertBase64ToFile') {
    const upload = await readJson(req);
    const bytes = Buffer.from(upload.Base64 || '', 'base64');
    const ext = path.extname(upload.FileName || '') || `.${(upload.MimeType || 'application/octet-stream').split('/')[1]}`;
    const name = `${Date.now()}-${crypto.randomBytes(4).toString('hex')}${ext}`;
    fs.writeFileSync(path.join(uploadDir, name), bytes);
    return reply(res, 200, { Filename: name, OriginalName: upload.FileName, FileSize: `${Math.ceil(bytes.length / 1024)} KB` });
  }
  if (key === 'GET /upload' || key === 'GET /file') {
    const file = path.join(uploadDir, path.basename(rest[0] || ''));
    if (!rest[0] || !fs.existsSync(file)) return reply(res, 404, { status: false, message: 'no such file' });
    return reply(res, 200, fs.readFileSync(file), mimeTypes[path.extname(file)] || 'application/octet-stream');
  }
  if (key === 'POST /bot') {
    bot.push(await readJson(req));
    return reply(res, 200, { status: true });
  }
  if (key === 'GET /bot') return reply(res, 200, bot);
  return reply(res, 404, { status: false, message: `no route ${key}` });
}

const server = http.createServer((req, res) => {
  route(req, res).catch((e) => reply(res, 400, { status: false, message: e.message }));
});

const io = new Server(server);
io.on('connection', (socket) => {
  socket.on('start', (session) => {
    const account = session.account;
    const token = String(account.Id);
    const user = { id: `${account.Id}:1@s.whatsapp.net`, name: account.Name };
    sessions.set(token, { socket, user });
    socket.emit('connection', { token, user });
  });
  socket.on('logout', () => {
    for (const [token, session] of sessions) {
      if (session.socket === socket) sessions.delete(token);
    }
  });
});

server.listen(port, '127.0.0.1', () => console.log(`gateway stand-in on http://127.0.0.1:${port}`));
