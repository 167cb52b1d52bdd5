// The screens' helpers for <dialog> elements and focus, and dropped files for the Windows head.
window.msr = {
    showModal: el => { if (el && !el.open) el.showModal(); },
    closeModal: el => { if (el && el.open) el.close(); },
    focus: el => { if (el && typeof el.focus === "function") el.focus(); },
};

// WebView2 hands dropped files to the program with the "msr-drop" message (MainPage.xaml.cs).
document.addEventListener("dragover", e => e.preventDefault());
document.addEventListener("drop", e => {
    e.preventDefault();
    const files = e.dataTransfer && e.dataTransfer.files;
    if (files && files.length > 0 && window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessageWithAdditionalObjects("msr-drop", files);
    }
});
