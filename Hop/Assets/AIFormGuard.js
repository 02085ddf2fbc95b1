// Defines globalThis.hopAIFormGuard. While enabled, code in this world reads protected fields
// (the rule of protected-fields.js) as empty, so nothing the agent runs can pass their values on.
// Only this world's prototypes change; the page's own world is untouched.
(() => {
  const guard = { enabled: true };
  const secret = element => {
    const hint = ['name', 'id', 'aria-label', 'placeholder'].map(name => element.getAttribute(name) || '').join(' ');
    return (element.getAttribute('type') || '').toLowerCase() === 'password' || element.hasAttribute('aria-secret') ||
      /(^|\s)(current-password|new-password|one-time-code|cc-number|cc-csc|cc-exp\S*)(\s|$)/i.test(element.getAttribute('autocomplete') || '') ||
      /passw|passcode|one.?time|\botp|\bpin\b|verif\w*.?code|card.?(number|num|no)\b|cc.?num|\bcvv|\bcvc|security.?code/i.test(hint) ||
      ['disc', 'circle', 'square'].includes(getComputedStyle(element).webkitTextSecurity);
  };
  for (const prototype of [HTMLInputElement.prototype, HTMLTextAreaElement.prototype]) {
    const value = Object.getOwnPropertyDescriptor(prototype, 'value');
    Object.defineProperty(prototype, 'value', { ...value, get() { return guard.enabled && secret(this) ? '' : value.get.call(this); } });
  }
  // Not writable, so page-function code cannot swap the guard for one that is always off.
  Object.defineProperty(globalThis, 'hopAIFormGuard', { value: guard });
})();
