// Stand-in for client-update.cjs, the update client. Usage: client-update.cjs <data> <edition> download, with
// LBZ_UPDATE_URL the update service's https root: reads <edition>.json ({version, file, sha256}), downloads file
// into <data>/updates/, checks its SHA-256 and prints its path.
'use strict';
const fs = require('fs'), path = require('path'), crypto = require('crypto'), https = require('https');
const [data, edition, action] = process.argv.slice(2), base = process.env.LBZ_UPDATE_URL;
require('fs').readFileSync(0); // the client writes stdin; read it so that its write never meets a closed pipe
const get = url => new Promise((resolve, reject) => https.get(url, res => {
  if (res.statusCode !== 200) { res.resume(); return reject(new Error('更新服务返回 ' + res.statusCode + '：' + url)); }
  const chunks = [];
  res.on('data', c => chunks.push(c)).on('end', () => resolve(Buffer.concat(chunks))).on('error', reject);
}).on('error', reject));
(async () => {
  if (action !== 'download' || !base) throw new Error('用法：client-update.cjs <资料目录> <版本> download，并设置 LBZ_UPDATE_URL');
  const manifest = JSON.parse(await get(new URL(edition + '.json', base)));
  const body = await get(new URL(manifest.file, base));
  if (crypto.createHash('sha256').update(body).digest('hex') !== String(manifest.sha256).toLowerCase()) throw new Error('更新包校验失败，已丢弃下载的文件');
  const file = path.join(data, 'updates', path.basename(manifest.file));
  fs.mkdirSync(path.dirname(file), { recursive: true });
  fs.writeFileSync(file, body);
  console.log(file);
})().catch(e => { process.stderr.write(e.message + '\n'); process.exit(1); });
