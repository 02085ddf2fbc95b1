// Runs synchronously in the page's main world: ExecuteScriptAsync would hand back a Promise as {}.
(() => {
  // The article is the <article>/<main> holding the most text; a page without one is read whole.
  const root = [...document.querySelectorAll('article, main, [role=main]')]
    .sort((a, b) => b.innerText.length - a.innerText.length)[0] || document.body;
  // Only prose blocks are kept, outside navigation and forms, and each block once even when nested.
  const blocks = 'h1, h2, h3, h4, p, li, blockquote, pre';
  const text = [...root.querySelectorAll(blocks)]
    .filter(e => !e.closest('nav, aside, footer, form') && !e.parentElement.closest('p, li, blockquote, pre'))
    .map(e => e.innerText.trim()).filter(Boolean).join('\n\n');
  const heading = root.querySelector('h1') || document.querySelector('h1');
  const title = (heading && heading.innerText.trim()) || document.title.trim();
  // Fewer than 80 characters is no article; ArticleText applies the same floor.
  return text.length >= 80 ? { title, text } : null;
})()
