// Statement fragment: isProtectedField(element) names the fields only the person may read, type
// into or fill: passwords, one-time codes, card numbers and security codes, and anything marked
// aria-secret or drawn masked. AIFormGuard.js keeps the same rule for its own use.
function isProtectedField(element) {
  if (!element || element.nodeType !== 1) return false;
  const hint = ['name', 'id', 'aria-label', 'placeholder'].map(name => element.getAttribute(name) || '').join(' ');
  return (element.getAttribute('type') || '').toLowerCase() === 'password' || element.hasAttribute('aria-secret') ||
    /(^|\s)(current-password|new-password|one-time-code|cc-number|cc-csc|cc-exp\S*)(\s|$)/i.test(element.getAttribute('autocomplete') || '') ||
    /passw|passcode|one.?time|\botp|\bpin\b|verif\w*.?code|card.?(number|num|no)\b|cc.?num|\bcvv|\bcvc|security.?code/i.test(hint) ||
    ['disc', 'circle', 'square'].includes(getComputedStyle(element).webkitTextSecurity);
}
