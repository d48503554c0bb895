/*
 * Holds the single-page browser client served at the root path as one HTML string. The page signs
 * in through the login endpoint and keeps the returned token in a script variable. It then lists
 * cameras with a bearer header and shows each stream in an img tag whose URL carries the token as
 * a query parameter.
 */
namespace NVR.Remote.Api;

/// <summary>
/// The token lives only in page memory, so reloading returns to the login form. Nothing in the page
/// renews the token before it expires.
/// </summary>
internal static class RemoteClientPage
{
    /// <summary>
    /// The raw string strips the closing quotes' indentation from every line. Any non-OK login
    /// response shows "Login failed." Otherwise the form is hidden and the grid revealed.
    /// loadCameras empties the grid and builds one tile per camera. Names are set through
    /// textContent, and the token is URL-encoded into each stream URL.
    /// </summary>
    public const string Html = """
        <!doctype html>
        <html>
        <head>
        <meta charset="utf-8" />
        <title>NvrBlink Remote</title>
        <style>
          body { background: #111; color: #eee; font-family: sans-serif; margin: 0; padding: 20px; }
          #login { max-width: 320px; margin: 80px auto; }
          input { display: block; width: 100%; box-sizing: border-box; padding: 8px; margin-bottom: 10px; }
          button { padding: 8px 16px; cursor: pointer; }
          #error { color: #f66; min-height: 1.2em; }
          #grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(320px, 1fr)); gap: 10px; }
          .tile { background: #000; border: 1px solid #333; }
          .tile img { width: 100%; display: block; }
          .tile div { padding: 6px; font-size: 13px; }
          #app { display: none; }
        </style>
        </head>
        <body>
          <div id="login">
            <h2>NvrBlink Remote</h2>
            <input id="username" placeholder="Username" autocomplete="username" />
            <input id="password" type="password" placeholder="Password" autocomplete="current-password" />
            <button onclick="login()">Sign In</button>
            <div id="error"></div>
          </div>

          <div id="app">
            <div id="grid"></div>
          </div>

        <script>
          let token = null;

          async function login() {
            const username = document.getElementById('username').value;
            const password = document.getElementById('password').value;
            document.getElementById('error').textContent = '';

            const res = await fetch('/api/auth/login', {
              method: 'POST',
              headers: { 'Content-Type': 'application/json' },
              body: JSON.stringify({ username, password })
            });

            if (!res.ok) {
              document.getElementById('error').textContent = 'Login failed.';
              return;
            }

            const data = await res.json();
            token = data.token;
            document.getElementById('login').style.display = 'none';
            document.getElementById('app').style.display = 'block';
            loadCameras();
          }

          async function loadCameras() {
            const res = await fetch('/api/cameras', { headers: { 'Authorization': 'Bearer ' + token } });
            const cameras = await res.json();
            const grid = document.getElementById('grid');
            grid.innerHTML = '';
            for (const cam of cameras) {
              const tile = document.createElement('div');
              tile.className = 'tile';
              const img = document.createElement('img');
              img.src = '/api/cameras/' + cam.id + '/stream.mjpeg?token=' + encodeURIComponent(token);
              const label = document.createElement('div');
              label.textContent = cam.name;
              tile.appendChild(img);
              tile.appendChild(label);
              grid.appendChild(tile);
            }
          }
        </script>
        </body>
        </html>
        """;
}
