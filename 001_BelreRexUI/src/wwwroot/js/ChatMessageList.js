// Keeps the newest message of <chat-messages> in view as messages arrive.
let shownCount = 0;
new MutationObserver(() => {
    const list = document.querySelector('chat-messages');
    if (list && list.childElementCount !== shownCount) {
        shownCount = list.childElementCount;
        list.lastElementChild?.scrollIntoView({ block: 'end' });
    }
}).observe(document.body, { childList: true, subtree: true });
