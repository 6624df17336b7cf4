// Stand-in for device-code.cjs: prints this computer's device code, a hash of host name, OS and data folder.
'use strict';
const crypto = require('crypto'), os = require('os'), path = require('path');
require('fs').readFileSync(0); // the client writes stdin; read it so that its write never meets a closed pipe
const hash = crypto.createHash('sha256').update([os.hostname(), os.platform(), os.arch(), path.resolve(process.argv[2] || '')].join('|')).digest('hex');
console.log(hash.toUpperCase().slice(0, 20).match(/.{4}/g).join('-'));
