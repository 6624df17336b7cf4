// Stand-in for local.cjs, the client's local data service (LBZ_DATA: data folder, PORT: port), with a plain
// page in place of the service's web UI: it posts every message that the client handles. It also makes the
// encrypted backups (POST /api/backup) that backup-restore.cjs reads.
'use strict';
const http = require('http'), fs = require('fs'), path = require('path'), crypto = require('crypto'), zlib = require('zlib');
const data = process.env.LBZ_DATA, port = Number(process.env.PORT || 17941), update = process.env.LBZ_UPDATE_SERVICE || '';
const status = { service: 'lbz-agency', audience: 'agency', edition: 'local', version: '0.8.23' };

function files(dir, out = {}) {
  for (const entry of fs.readdirSync(dir, { withFileTypes: true })) {
    const full = path.join(dir, entry.name);
    if (entry.isDirectory()) files(full, out);
    else out[path.relative(data, full)] = fs.readFileSync(full).toString('base64');
  }
  return out;
}

// Format: "LBZBAK1", scrypt salt (16), AES-256-GCM iv (12) and tag (16), then the encrypted gzip of {path: base64}.
function backup(password) {
  const salt = crypto.randomBytes(16), iv = crypto.randomBytes(12);
  const cipher = crypto.createCipheriv('aes-256-gcm', crypto.scryptSync(password, salt, 32), iv);
  const body = Buffer.concat([cipher.update(zlib.gzipSync(JSON.stringify(files(data)))), cipher.final()]);
  return Buffer.concat([Buffer.from('LBZBAK1'), salt, iv, cipher.getAuthTag(), body]);
}

const page = `<!doctype html><html lang="zh-CN"><head><meta charset="utf-8"><title>老班长</title>
<style>body{font-family:sans-serif;margin:16px;background:#f8f5f3}section{background:#fff;margin:8px 0;padding:8px 12px}button{margin:3px}img{max-width:300px}</style></head><body>
<form id="login" onsubmit="return false"><h3>登录</h3><input name="username" placeholder="账号"> <input name="password" type="password" placeholder="密码">
<button type="button" id="remember">记住密码</button> <button type="button" data-message="recoverLocal">忘记密码</button></form>
<section id="allocation"></section><section id="team"></section>
<section><button data-message="restoreLocal">从备份恢复</button> <button data-message="installClientUpdate:${update}">检查更新</button>
<form id="backup" method="post" action="/api/backup"><input name="password" type="password" placeholder="备份密码"> <button>导出备份</button>
<button type="button" data-share="wechat">转发到微信</button> <button type="button" data-share="qq">转发到QQ</button> <button type="button" data-share="email">转发到邮件</button></form>
<button data-message="pasteWeChat">粘贴微信文字</button> <button data-message="pasteWeChatPhoto">粘贴微信照片</button> <button data-message="captureWeChat">截图识别</button></section>
<section><h3>收到的资料</h3><pre id="received"></pre><img id="photo"></section>
<script>
const post = m => window.chrome.webview.postMessage(m), $ = id => document.getElementById(id), form = $('login');
const show = (text, png) => { $('received').textContent = text; if (png) $('photo').src = 'data:image/png;base64,' + png; };
function renderAllocation() { $('allocation').innerHTML = '<h3>今日分配</h3><p>资料目录已连接，暂无待分配会员。</p>'; }
function renderTeamReport() { $('team').innerHTML = '<h3>团队报表</h3><p>本周新增 0 位会员。</p>'; }
window.receiveCredentials = value => {
  if (Array.isArray(value)) { const last = value[value.length - 1]; if (last) { form.username.value = last.username; form.password.value = last.password; } }
  else if (value && value.saved) show('已记住 ' + value.username + ' 的密码');
};
window.handleWeChatText = text => show(text);
window.handleWeChatPhoto = png => show('微信照片', png);
window.handleChatOCR = (result, png) => show(result.text, png);
$('remember').onclick = () => post('credentials:save:' + JSON.stringify({ username: form.username.value, password: form.password.value }));
document.querySelectorAll('[data-message]').forEach(b => b.onclick = () => post(b.dataset.message));
document.querySelectorAll('[data-share]').forEach(b => b.onclick = () => { post('queueShare:' + b.dataset.share); $('backup').submit(); });
renderAllocation(); renderTeamReport(); post('credentials:load');
</script></body></html>`;

http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/api/status') return res.writeHead(200, { 'Content-Type': 'application/json' }).end(JSON.stringify(status));
  if (req.method === 'GET' && (req.url === '/' || req.url.startsWith('/?'))) return res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' }).end(page);
  if (req.method === 'POST' && req.url === '/api/backup') {
    let body = '';
    req.on('data', c => body += c).on('end', () => {
      const password = new URLSearchParams(body).get('password') || '';
      if (!password) return res.writeHead(400, { 'Content-Type': 'text/plain; charset=utf-8' }).end('请填写备份密码');
      const name = 'lbz-backup-' + new Date().toISOString().slice(0, 10) + '.lbzbak';
      res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Disposition': 'attachment; filename="' + name + '"' }).end(backup(password));
    });
    return;
  }
  res.writeHead(404).end();
}).listen(port, '127.0.0.1');
