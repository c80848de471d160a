// Makes lmu.psd: npm i ag-psd; node make_lmu_psd.mjs. A layer is the box around its rects [x, y, w, h, r, g, b];
// one without pixels is no frame for ImageMagick.
import { writeFileSync } from 'fs';
import { writePsdBuffer } from 'ag-psd';
const L = (name, rects, hidden = false) => {
  const left = Math.min(...rects.map(r => r[0])), top = Math.min(...rects.map(r => r[1]));
  const width = Math.max(...rects.map(r => r[0] + r[2])) - left, height = Math.max(...rects.map(r => r[1] + r[3])) - top;
  const data = new Uint8ClampedArray(width * height * 4);
  for (const [x0, y0, w, h, r, g, b] of rects)
    for (let y = y0; y < y0 + h; y++) for (let x = x0; x < x0 + w; x++) data.set([r, g, b, 255], ((y - top) * width + x - left) * 4);
  return { name, hidden, left, top, imageData: { width, height, data } };
};
const G = (name, children, hidden = false) => ({ name, hidden, opened: true, children });
writeFileSync(new URL('lmu.psd', import.meta.url), writePsdBuffer({ width: 256, height: 256, children: [
  L('Disable', [[8, 8, 240, 240, 255, 255, 255]]),
  G('Carbon Parts', [L('carbon weave', [[16, 16, 32, 32, 200, 0, 0]]), L('carbon spare', [[64, 16, 32, 32, 0, 200, 0]], true), { name: 'Nummer ü' }]),
  G('Number Plates', [L('Nummer ü', [[16, 64, 32, 32, 0, 0, 200]])]),
  G('Class Stickers', [G('GT3', [L('gt3 badge', [[64, 64, 32, 32, 200, 200, 0]])]),
    G('Hypercar', [L('hyper badge', [[112, 64, 32, 32, 200, 0, 200]])], true)]),
  G('Car Stickers', [L('sponsor', [[16, 112, 32, 32, 0, 200, 200]])], true),
  L('wireframe', [[8, 200, 240, 1, 255, 255, 255], [200, 8, 1, 240, 255, 255, 255]]),
] }, { noBackground: true }));
