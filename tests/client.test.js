// The client script in the stand-in player page, under jsdom.
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const repo = path.join(__dirname, '..');
const id = '91235119-55e8-6b1a-b48d-b7fe7f6ada2a';

test('hovering the timeline shows the frame of the hovered time, leaving it hides the frame', () => {
    const page = fs.readFileSync(path.join(repo, 'stubs/JellyfinHost/web/index.html'), 'utf8');
    const { window } = new JSDOM(page, { url: `http://localhost/index.html?id=${id}&ApiKey=key`, runScripts: 'dangerously' });
    const { document } = window;
    Object.defineProperty(document.querySelector('video'), 'duration', { value: 120 });
    const slider = document.querySelector('.osdPositionSlider');
    slider.getBoundingClientRect = () => ({ left: 0, top: 500, width: 400, height: 20 });
    window.eval(fs.readFileSync(path.join(repo, 'src/web/jellythumb.js'), 'utf8'));

    slider.dispatchEvent(new window.MouseEvent('mousemove', { bubbles: true, clientX: 100, clientY: 510 }));
    const img = document.querySelector('img');
    assert.strictEqual(img.getAttribute('src'), `/JellyThumb/frame?id=${id}&pos=30&ApiKey=key`);
    assert.notStrictEqual(img.style.display, 'none');

    document.body.dispatchEvent(new window.MouseEvent('mousemove', { bubbles: true, clientX: 100, clientY: 100 }));
    assert.strictEqual(img.style.display, 'none');
});
