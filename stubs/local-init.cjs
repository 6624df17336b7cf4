// Stand-in for local-init.cjs, the activation check (a licence check). The activation file is signed by the
// provider and this project holds no key for it, so this stand-in refuses every activation file and creates nothing.
'use strict';
require('fs').readFileSync(0);
process.stderr.write('激活文件无法验证：本机没有服务商的签名密钥，未激活。\n');
process.exit(1);
