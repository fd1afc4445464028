// Oscilloscope helpers: keep Ctrl/⌘ + wheel from zooming the page, and read the plot's displayed width.
export function init(el) {
  el.addEventListener('wheel', e => { if (e.ctrlKey || e.metaKey) e.preventDefault(); }, { passive: false });
}

export function width(el) { return el.clientWidth; }
