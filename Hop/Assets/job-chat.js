// The body of function(platform, expectedUrl, operation, target, expectedId, expectedMessage,
// expectedFile), after protected-fields.js. It reads and acts only through the page's own chat
// controls; a page where they are missing reads as null and every action on it is refused.
const sites = {
  boss: {
    item: '.message-item', incoming: '.item-friend', own: '.item-myself', text: '.text',
    composer: '#chat-input', send: '.btn-send',
    // The résumé goes through the toolbar's "send résumé" button and the dialog it opens.
    resume: { open: '发简历', dialog: '[role=dialog], .dialog-wrap, .boss-popup__wrapper', confirm: /^(确定|确认|发送)$/,
      sent: '[class*=resume]' }
  },
  linkedin: {
    item: '.msg-s-event-listitem', incoming: '.msg-s-event-listitem--other',
    own: '.msg-s-event-listitem:not(.msg-s-event-listitem--other)', text: '.msg-s-event-listitem__body',
    composer: '.msg-form__contenteditable', send: '.msg-form__send-button'
  }
};
const site = sites[platform];
const refuse = operation === 'read' ? null : false;
if (!site || location.href !== expectedUrl) return refuse;
const has = (element, selector) => element.matches(selector) || !!element.querySelector(selector);
const textOf = element => {
  const body = element.querySelector(site.text) || (element.matches(site.text) ? element : null);
  return body ? body.innerText.trim() : '';
};
const usable = element => !!element && !element.disabled && !/disabled/.test(element.className) &&
  element.getAttribute('aria-disabled') !== 'true';
// System notices are neither side and are skipped.
const items = [...document.querySelectorAll(site.item)].filter(e => has(e, site.incoming) || has(e, site.own));
const composer = document.querySelector(site.composer);
const sendButton = document.querySelector(site.send);
if (!items.length || !composer) return refuse;
const latest = items[items.length - 1];
const message = textOf(latest);
const incoming = has(latest, site.incoming);
// The page's message id is used where it has one; otherwise the text's hash and how many earlier
// incoming messages carry the same text keep the id stable while new messages arrive.
const idOf = element => {
  const holder = element.closest('[data-mid], [data-id], [data-event-urn]');
  if (holder) return holder.dataset.mid || holder.dataset.id || holder.dataset.eventUrn;
  let hash = 0;
  for (const c of textOf(element)) hash = (hash * 31 + c.codePointAt(0)) | 0;
  const same = items.filter(e => e !== element && has(e, site.incoming) && textOf(e) === textOf(element) &&
    (e.compareDocumentPosition(element) & Node.DOCUMENT_POSITION_FOLLOWING)).length;
  return 't' + (hash >>> 0).toString(36) + '.' + same;
};
const messageId = idOf(latest);
// A message carrying links, fields or frames, or with no text at all, is never handled
// automatically.
const unsafe = !message || !!latest.querySelector('a[href], input, textarea, select, iframe, object, embed');
const composed = (composer.isContentEditable ? composer.innerText : composer.value || '').trim();
const own = items.filter(e => has(e, site.own));

// The résumé dialog lists the attachments by file name. The selected one, or else the first, is
// the file named to the person; among several, one must be selected before sending.
const resume = site.resume;
const dialog = resume && [...document.querySelectorAll(resume.dialog)].find(d => d.offsetParent || d.getClientRects().length);
const files = dialog ? [...dialog.querySelectorAll('*')]
  .filter(e => !e.children.length && /\.(pdf|docx?)$/i.test(e.textContent.trim())) : [];
const chosen = files.find(e => {
  const mark = e.closest('.selected, .active, .checked, [aria-checked=true], [aria-selected=true]');
  return mark && mark !== dialog && dialog.contains(mark);
});
const file = chosen || files[0];
const choice = files.length > 1 && !chosen;
const button = (root, label) => root && [...root.querySelectorAll('*')]
  .find(e => !e.children.length && (label instanceof RegExp ? label.test(e.textContent.trim()) : e.textContent.trim() === label));
const openButton = button(resume && document, resume && resume.open);
const confirmButton = button(dialog, resume && resume.confirm);
const lastIncoming = items.map(e => has(e, site.incoming)).lastIndexOf(true);

if (operation === 'read') return {
  message, messageId, incoming, unsafe,
  composerEmpty: !composed, sendReady: usable(sendButton),
  // With a target, only own messages with exactly that text count, so a verified send is this one.
  sentCount: own.filter(e => !target || textOf(e) === target.trim()).length,
  resumeSent: !!resume && items.slice(lastIncoming + 1).some(e => has(e, site.own) && has(e, resume.sent)),
  canOpenResume: usable(openButton), canChooseResume: choice,
  canSendResume: !!file && !choice && usable(confirmButton), resumeFile: file ? file.textContent.trim() : null
};
// Every action is refused unless the latest message is still the incoming one it answers.
if (!incoming || messageId !== expectedId || message !== expectedMessage) return false;
if (operation === 'fill') {
  if (composed || isProtectedField(composer)) return false;
  composer.focus();
  // insertText fires the same input events as typing, so the page's own composer state follows.
  document.execCommand('insertText', false, target);
  return (composer.isContentEditable ? composer.innerText : composer.value).trim() === target.trim();
}
if (operation === 'send') {
  if (composed !== target.trim() || !usable(sendButton)) return false;
  sendButton.click();
  return true;
}
if (operation === 'open_resume') {
  if (!usable(openButton)) return false;
  openButton.click();
  return true;
}
const named = files.find(e => e.textContent.trim() === expectedFile);
if (operation === 'choose_resume') {
  if (!named) return false;
  named.click();
  return true;
}
if (operation === 'send_resume') {
  if (!file || file !== named || choice || !usable(confirmButton)) return false;
  confirmButton.click();
  return true;
}
return false;
