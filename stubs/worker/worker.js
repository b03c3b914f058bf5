// Stand-in for the runtime pack's execution worker, whose real work (driving a browser through
// Playwright for the campaign's jobs) is not rebuilt. It reads the agent's config file named by
// NB_AI_SEO_CONFIG, writes activity.json beside it with a phase and a message for the device it
// serves, and keeps running until the agent kills it.
const fs = require('fs');
const path = require('path');

const configPath = process.env.NB_AI_SEO_CONFIG;
const config = {};
for (const line of fs.readFileSync(configPath, 'utf8').split(/\r?\n/)) {
  const i = line.indexOf('=');
  if (i > 0) config[line.slice(0, i).trim()] = line.slice(i + 1).trim();
}

const activity = config.sessionToken
  ? { phase: 'idle', message: `Worker ready on ${config.deviceId} — waiting for queued jobs` }
  : { phase: 'waiting', message: `Worker on ${config.deviceId} waiting for activation` };
fs.writeFileSync(path.join(path.dirname(configPath), 'activity.json'), JSON.stringify(activity));

setInterval(() => {}, 60000);
