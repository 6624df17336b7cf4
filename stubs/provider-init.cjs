// Stand-in for provider-init.cjs: the provider back office's first setup. Writes provider-access.key with the
// administrator's username and the password's salted hash. Usage: provider-init.cjs <data>, {username, password} on stdin.
'use strict';
const fs = require('fs'), path = require('path'), crypto = require('crypto');
const data = process.argv[2], input = JSON.parse(fs.readFileSync(0, 'utf8'));
const fail = message => { process.stderr.write(message + '\n'); process.exit(1); };
if (!/^[A-Za-z0-9]+$/.test(input.username || '')) fail('管理员账号只能使用字母或数字');
if (!/^(?=.*[A-Za-z])(?=.*\d).{9,}$/.test(input.password || '')) fail('密码需9位起，并包含字母和数字');
const salt = crypto.randomBytes(16).toString('hex');
fs.mkdirSync(data, { recursive: true });
fs.writeFileSync(path.join(data, 'provider-access.key'), JSON.stringify({ username: input.username, salt, hash: crypto.scryptSync(input.password, salt, 32).toString('hex') }));
