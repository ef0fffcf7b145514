// Stand-in for the status engine (src/status-agent.mjs of the larger coding-agent tool, which is
// not part of this project). It takes the same arguments,
//   --out <status.json> --interval <ms> --log <agent.log> [--account]
// and every interval writes the --out file atomically (temp file, then rename) with
// generatedAt = now, state "idle" and stateLabel "空闲". With --account it adds an account block
// with status "error" and error "auth": the sign-in service is not rebuilt, so the stand-in is
// never signed in. It ends on SIGTERM and SIGINT.
import { renameSync, writeFileSync } from 'node:fs';

const args = process.argv.slice(2);
const valueOf = (name) => {
  const i = args.indexOf(name);
  return i >= 0 ? args[i + 1] : undefined;
};
const out = valueOf('--out');
const interval = Math.max(250, Number(valueOf('--interval')) || 1000);
const log = valueOf('--log');
const account = args.includes('--account');

if (!out) {
  console.error('status-agent stand-in: --out <status.json> is required');
  process.exit(2);
}
console.log(`status-agent stand-in started pid=${process.pid} out=${out} interval=${interval} log=${log} account=${account}`);

function writeStatus() {
  const status = { generatedAt: Date.now(), state: 'idle', stateLabel: '空闲' };
  if (account) {
    status.account = { status: 'error', error: 'auth' };
  }
  const temp = `${out}.${process.pid}.tmp`;
  try {
    writeFileSync(temp, JSON.stringify(status));
    renameSync(temp, out);
  } catch (err) {
    console.error(`status-agent stand-in: cannot write ${out}: ${err.message}`);
  }
}

writeStatus();
const timer = setInterval(writeStatus, interval);
for (const signal of ['SIGTERM', 'SIGINT']) {
  process.on(signal, () => {
    clearInterval(timer);
    console.log(`status-agent stand-in stopped (${signal})`);
    process.exit(0);
  });
}
