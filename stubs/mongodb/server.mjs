// MongoDB server stand-in (CongoDB from @push.rocks/smartmongo, installed by install.sh), in memory.
import { CongoServer } from './smartmongo/dist_ts/congodb/index.js';

const port = Number(process.argv[2] ?? 27017);
const server = new CongoServer({ host: '127.0.0.1', port, storage: 'memory' });
await server.start();
console.log('MongoDB stand-in at ' + server.getConnectionUri());
for (const signal of ['SIGINT', 'SIGTERM']) process.on(signal, () => server.stop().then(() => process.exit(0)));
