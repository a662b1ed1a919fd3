// Stand-in for the background script that ships beside the service. It prints a line every 2 s;
// a file named "restart" beside it is deleted and answered with "Restart service"; while a file
// named "hang" lies beside it, it prints nothing.
const fs = require('fs');
const path = require('path');

setInterval(() => {
    if (fs.existsSync(path.join(__dirname, 'hang'))) {
        return;
    }
    const restart = path.join(__dirname, 'restart');
    if (fs.existsSync(restart)) {
        fs.unlinkSync(restart);
        console.log('Restart service');
    } else {
        console.log('alive ' + new Date().toISOString());
    }
}, 2000);
