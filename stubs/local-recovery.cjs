// Stand-in for local-recovery.cjs, the boss password recovery. The recovery code would come from the provider's
// staff (a sign-in service not rebuilt here): it is kept with the pending request in the data folder instead.
// Usage: local-recovery.cjs <data>, with {"action":"request","username"} or {username, code, password, confirmPassword} on stdin.
'use strict';
const fs = require('fs'), path = require('path'), crypto = require('crypto');
const data = process.argv[2], input = JSON.parse(fs.readFileSync(0, 'utf8'));
const fail = message => { process.stderr.write(message + '\n'); process.exit(1); };
const read = file => fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : {};
const requestsFile = path.join(data, 'recovery-requests.json'), passwordsFile = path.join(data, 'boss-passwords.json');
const requests = read(requestsFile);
if (!input.username) fail('请先填写老板登录账号');
if (input.action === 'request') {
  const number = 'R' + Date.now().toString(36).toUpperCase() + '-' + crypto.randomBytes(3).toString('hex').toUpperCase();
  requests[input.username] = { number, code: String(crypto.randomInt(100000, 1000000)) };
  fs.writeFileSync(requestsFile, JSON.stringify(requests, null, 1));
  console.log(number);
} else {
  const pending = requests[input.username];
  if (!pending) fail('此账号没有待处理的恢复申请，请先生成申请编号');
  if (input.code !== pending.code) fail('恢复码不正确，请核对工作人员提供的恢复码');
  if (!/^(?=.*[A-Za-z])(?=.*\d).{9,}$/.test(input.password || '')) fail('新密码需9位起，并包含字母和数字');
  if (input.password !== input.confirmPassword) fail('两次输入的新密码不一致');
  const passwords = read(passwordsFile), salt = crypto.randomBytes(16).toString('hex');
  passwords[input.username] = { salt, hash: crypto.scryptSync(input.password, salt, 32).toString('hex') };
  fs.writeFileSync(passwordsFile, JSON.stringify(passwords, null, 1));
  delete requests[input.username];
  fs.writeFileSync(requestsFile, JSON.stringify(requests, null, 1));
}
