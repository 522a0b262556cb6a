// JellyThumb client: while the pointer moves over the player's timeline slider, shows the frame of the
// hovered time above it, cut on demand by /JellyThumb/frame for the signed-in user.
(function () {
    var img = document.createElement('img');
    img.style.cssText = 'position:fixed;width:320px;display:none;pointer-events:none;z-index:10000';
    document.body.appendChild(img);

    function update(e) {
        var slider = e.type === 'mousemove' && e.target.closest && e.target.closest('.osdPositionSlider');
        var video = document.querySelector('video');
        var match = video && /\/Videos\/([^/]+)\//i.exec(video.currentSrc || video.src);
        if (!slider || !match || !video.duration) {
            img.style.display = 'none';
            return;
        }
        var rect = slider.getBoundingClientRect();
        var pos = Math.floor((e.clientX - rect.left) / rect.width * video.duration);
        img.src = '/JellyThumb/frame?id=' + match[1] + '&pos=' + pos + '&ApiKey=' + ApiClient.accessToken();
        img.style.left = Math.max(0, e.clientX - 160) + 'px';
        img.style.bottom = (window.innerHeight - rect.top + 8) + 'px';
        img.style.display = 'block';
    }

    document.addEventListener('mousemove', update);
    document.addEventListener('mouseout', update);
})();
