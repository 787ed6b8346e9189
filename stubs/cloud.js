// Stand-in for the cloud backend and the preview pages host (cloud-backend.example and
// preview-pages.example), which resolve nowhere off the vendor's network. stubs/start maps both
// names to this machine and runs this https server on 127.0.0.1:443 with a certificate for both.
// It serves only what the agent calls: the sidecar control route, which accepts signed envelopes
// only. No enrolled key exists here, so no envelope can verify and every request on it, such as
// the agent's read-only GET, gets 400 V2_RELAY_ENVELOPE_INVALID. Other paths get 404.
'use strict';
const fs = require('fs');
const https = require('https');

const [keyFile, certFile] = process.argv.slice(2);
const server = https.createServer({ key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) }, (req, res) => {
  const path = new URL(req.url, 'https://' + (req.headers.host || 'localhost')).pathname;
  const [status, code] = path === '/functions/v1/formula-v2-sidecar-control'
    ? [400, 'V2_RELAY_ENVELOPE_INVALID']
    : [404, 'NOT_FOUND'];
  req.resume();
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify({ code }));
});
server.on('error', (error) => {
  if (error.code !== 'EADDRINUSE') throw error;
  console.error('cloud stand-in: 127.0.0.1:443 is already served; using that server');
  process.exit(0);
});
server.listen(443, '127.0.0.1');
