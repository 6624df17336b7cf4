// Stand-in for the https update service (a server not rebuilt here), for tries and tests. Usage:
// update-service.cjs <setup program> <certificate file>; port from LBZ_UPDATE_PORT (17942). Serves the setup program
// and local.json on 127.0.0.1 with a self-signed certificate for 127.0.0.1, written to <certificate file> for
// NODE_EXTRA_CA_CERTS. The hash in local.json is computed at start.
'use strict';
const fs = require('fs'), path = require('path'), os = require('os'), crypto = require('crypto'), https = require('https');
const { execFileSync } = require('child_process');
const [installer, certificate] = process.argv.slice(2), port = Number(process.env.LBZ_UPDATE_PORT || 17942);
const key = path.join(fs.mkdtempSync(path.join(os.tmpdir(), 'update-service-')), 'key.pem');
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', key, '-out', certificate, '-days', '7',
  '-subj', '/CN=127.0.0.1', '-addext', 'subjectAltName=IP:127.0.0.1'], { stdio: 'ignore' });
const name = path.basename(installer);
const manifest = JSON.stringify({ version: '0.8.23', file: name, sha256: crypto.createHash('sha256').update(fs.readFileSync(installer)).digest('hex') });
https.createServer({ key: fs.readFileSync(key), cert: fs.readFileSync(certificate) }, (req, res) => {
  if (req.url === '/local.json') return res.writeHead(200, { 'Content-Type': 'application/json' }).end(manifest);
  if (decodeURIComponent(req.url) === '/' + name) return res.writeHead(200, { 'Content-Type': 'application/octet-stream' }).end(fs.readFileSync(installer));
  res.writeHead(404).end();
}).listen(port, '127.0.0.1', () => console.log('https://127.0.0.1:' + port + '/'));
