// Stand-in for chat-ocr.cjs: reads the text of a PNG image, handed on to Debian's tesseract (chi_sim+eng).
// Usage: chat-ocr.cjs <image.png>; prints {"text", "lines"}.
'use strict';
const { execFileSync } = require('child_process');
require('fs').readFileSync(0); // the client writes stdin; read it so that its write never meets a closed pipe
let text;
try { text = execFileSync('tesseract', [process.argv[2], 'stdout', '-l', 'chi_sim+eng'], { encoding: 'utf8', stdio: ['ignore', 'pipe', 'pipe'] }); }
catch (e) { process.stderr.write('文字识别失败：' + (e.stderr || e.message) + '\n'); process.exit(1); }
const lines = text.split('\n').map(l => l.trim()).filter(Boolean);
console.log(JSON.stringify({ text: lines.join('\n'), lines }));
