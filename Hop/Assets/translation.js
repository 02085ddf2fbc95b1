async function (action, source, target) {
  // Each call runs in a fresh isolated world, so the original texts live in the DOM: one attribute
  // per parent element, mapping child index to the text that was there before translating.
  const mark = 'data-hop-original';
  const restore = () => {
    for (const element of document.querySelectorAll('[' + mark + ']')) {
      const saved = JSON.parse(element.getAttribute(mark));
      for (const index in saved) {
        const node = element.childNodes[index];
        if (node && node.nodeType === Node.TEXT_NODE) node.nodeValue = saved[index];
      }
      element.removeAttribute(mark);
    }
  };
  if (action === 'sample') {
    const meta = document.querySelector('meta[http-equiv="content-language" i]');
    const declared = document.documentElement.lang || (meta && meta.content) || '';
    // innerText is the rendered text only, so hidden nodes and field values are not sampled.
    const text = (document.body ? document.body.innerText : '').replace(/\s+/g, ' ').trim().slice(0, 2000);
    return { text, declared: declared.split(',')[0].trim() };
  }
  if (action === 'names') {
    // Both languages are named in the language the page is translated into.
    const names = new Intl.DisplayNames([target], { type: 'language' });
    return { source: names.of(source), target: names.of(target) };
  }
  if (action === 'original') { restore(); return true; }
  if (action !== 'manual' && action !== 'auto') return false;
  // Translation stays on the device: without the browser's own Translator there is none.
  if (typeof Translator === 'undefined') return false;
  const languages = { sourceLanguage: source, targetLanguage: target };
  if (await Translator.availability(languages) === 'unavailable') return false;
  const translator = await Translator.create(languages);
  restore();
  const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT, {
    acceptNode: node => node.nodeValue.trim() && !node.parentElement.closest(
      'script, style, noscript, textarea, code, pre, [contenteditable], [translate=no], .notranslate')
      ? NodeFilter.FILTER_ACCEPT : NodeFilter.FILTER_REJECT
  });
  const nodes = [];
  while (walker.nextNode()) nodes.push(walker.currentNode);
  await Promise.all(nodes.map(async node => {
    const original = node.nodeValue;
    const translated = await translator.translate(original);
    const parent = node.parentElement;
    const saved = JSON.parse(parent.getAttribute(mark) || '{}');
    saved[[...parent.childNodes].indexOf(node)] = original;
    parent.setAttribute(mark, JSON.stringify(saved));
    node.nodeValue = translated;
  }));
  return true;
}
