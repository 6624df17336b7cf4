// Stand-in for backup-restore.cjs: restores a backup made by local.cjs (POST /api/backup) into a new folder.
// Usage: backup-restore.cjs <backup file> <new folder>, with the backup's password on stdin.
'use strict';
const fs = require('fs'), path = require('path'), crypto = require('crypto'), zlib = require('zlib');
const [file, target] = process.argv.slice(2);
const fail = message => { process.stderr.write(message + '\n'); process.exit(1); };
if (fs.existsSync(target)) fail('目标文件夹已存在，不会覆盖：' + target);
const password = fs.readFileSync(0, 'utf8');
let files;
try {
  const buffer = fs.readFileSync(file);
  if (buffer.subarray(0, 7).toString() !== 'LBZBAK1') throw new Error();
  const decipher = crypto.createDecipheriv('aes-256-gcm', crypto.scryptSync(password, buffer.subarray(7, 23), 32), buffer.subarray(23, 35));
  decipher.setAuthTag(buffer.subarray(35, 51));
  files = JSON.parse(zlib.gunzipSync(Buffer.concat([decipher.update(buffer.subarray(51)), decipher.final()])));
} catch (e) { fail('备份密码错误或备份文件已损坏，未恢复任何资料。'); }
const root = path.resolve(target);
try {
  for (const [name, content] of Object.entries(files)) {
    const full = path.resolve(root, name);
    if (!full.startsWith(root + path.sep)) throw new Error('备份包含无效路径：' + name);
    fs.mkdirSync(path.dirname(full), { recursive: true });
    fs.writeFileSync(full, Buffer.from(content, 'base64'));
  }
  fs.mkdirSync(root, { recursive: true });
} catch (e) { fs.rmSync(root, { recursive: true, force: true }); fail('恢复失败：' + e.message); }
