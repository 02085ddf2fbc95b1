// Statement fragment: hopArticleRoot() is the element holding the page's main article, for
// read_page scope "article": the parent with the most paragraph text, widened to its <article> or
// <main>; a page without paragraphs gives its <article>/<main>, or the body.
function hopArticleRoot() {
  const scores = new Map();
  for (const paragraph of document.querySelectorAll('p')) {
    const length = paragraph.innerText.trim().length;
    if (paragraph.parentElement && length > 20) scores.set(paragraph.parentElement, (scores.get(paragraph.parentElement) || 0) + length);
  }
  let best = null, top = 0;
  for (const [element, score] of scores) if (score > top) { best = element; top = score; }
  return (best && (best.closest('article, main, [role=main], [role=article]') || best)) ||
    document.querySelector('article, main, [role=main]') || document.body;
}
