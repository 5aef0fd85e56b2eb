// Stand-in for the GitHub Backup Manager engine's companion daemon, written from the launcher's calls only.
// It answers the health, shutdown and app page requests on the first free port of 4242-4246.
'use strict';
const fs = require('fs');
const http = require('http');
const path = require('path');

const PORTS = [4242, 4243, 4244, 4245, 4246];
const version = fs.readFileSync(path.join(__dirname, '.version'), 'utf8').replace(/^\uFEFF/, '').trim();
const pidFile = path.join(__dirname, '.server.pid');

const server = http.createServer((req, res) => {
    const url = req.url.split('?')[0];
    if (req.method === 'GET' && url === '/api/health') {
        res.writeHead(200, { 'Content-Type': 'application/json' });
        res.end(JSON.stringify({ status: 'ok', version: version }));
    } else if (req.method === 'POST' && (url === '/api/shutdown' || url === '/api/server/stop')) {
        res.writeHead(200, { 'Content-Type': 'application/json' });
        res.end(JSON.stringify({ stopping: true }), () => {
            fs.rmSync(pidFile, { force: true });
            process.exit(0);
        });
    } else if (req.method === 'GET' && url === '/launcher_shell.html') {
        res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
        fs.createReadStream(path.join(__dirname, 'launcher_shell.html')).pipe(res);
    } else {
        res.writeHead(404, { 'Content-Type': 'text/plain' });
        res.end('Not found');
    }
});

function listen(index) {
    server.once('error', (err) => {
        if (err.code !== 'EADDRINUSE' || index + 1 >= PORTS.length) {
            throw err;
        }
        listen(index + 1);
    });
    server.listen(PORTS[index], '127.0.0.1', () => {
        fs.writeFileSync(pidFile, JSON.stringify({ pid: process.pid }));
    });
}

listen(0);
