using System.Globalization;

namespace Zenmetix.Vision.Model.Web
{
  // Injected web script that turns mouse wheel and trackpad two-finger pinch into page zoom.
  // Emits window.__zenmetixZoom (current zoom level) and window.__zenmetixSetZoom(z) as a host API.
  // Installs on a flag so inject on every page load is a no-op; reports zoom back via
  // chrome.webview.
  public static class ZoomInputScript
  {
    /// <summary>
    /// The script clamps zoom to 1–5. Panning at zoom z stays within 0 to −(width − width/z); for a
    /// width of 1000 at z = 2, that is 0 to −500 px.
    /// </summary>
    private const double MaximumZoom = 5.0;
    /// <summary>
    /// One Ctrl+wheel notch multiplies or divides the zoom by this. From 1.0, it takes 17 notches
    /// to reach the 5.0 cap (1.1^17 ≈ 5.05).
    /// </summary>
    private const double ZoomStep = 1.1;

    // The placeholders (@enabled / @maxZoom / @step) are substituted by C# before the script
    // ever reaches the JS engine — that keeps the C# strings constant and readable while still
    // passing the host enable flag in.
    private const string ScriptTemplate =
      "(function(){" +
      "window.__zenmetixZoomEnabled=@enabled;" +
      "var maxZoom=@maxZoom,step=@step;" +
      "function apply(z){try{if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage('__zenmetix_zoom:'+z);}catch(e){}}" +
      "var pending=null;" +
      "function pan(dx,dy){var b=document.body;if(!b)return;var z=window.__zenmetixZoom||1;if(z<=1){window.__zenmetixPanX=0;window.__zenmetixPanY=0;b.style.removeProperty('transform');return;}var maxX=window.innerWidth-window.innerWidth/z;var maxY=window.innerHeight-window.innerHeight/z;var px=(window.__zenmetixPanX||0)+dx,py=(window.__zenmetixPanY||0)+dy;if(px>0)px=0;if(px<-maxX)px=-maxX;if(py>0)py=0;if(py<-maxY)py=-maxY;window.__zenmetixPanX=px;window.__zenmetixPanY=py;b.style.setProperty('transform','translate('+px+'px,'+py+'px)','important');}" +
      "function anchorPending(){if(!pending)return;var vv=window.visualViewport;if(!vv){pending=null;return;}var s1=vv.scale;if(s1===pending.s)return;var dx=(pending.x-pending.ox)*pending.s/s1+vv.offsetLeft-pending.x;var dy=(pending.y-pending.oy)*pending.s/s1+vv.offsetTop-pending.y;pending=null;pan(dx,dy);}" +
      "function setZoom(z){if(typeof z!=='number'||!isFinite(z))z=1;if(z<1)z=1;if(z>maxZoom)z=maxZoom;window.__zenmetixZoom=z;apply(z);pan(0,0);}" +
      "function reset(){if(window.__zenmetixZoom===1)return;setZoom(1);}" +
      // Always expose the API and the current disable flag; only install the listener once.
      "if(typeof window.__zenmetixZoom!=='number')window.__zenmetixZoom=1;" +
      "window.__zenmetixSetZoom=setZoom;" +
      "if(!window.__zenmetixZoomEnabled)reset();" +
      "if(window.__zenmetixZoomInstalled)return;" +
      "window.__zenmetixZoomInstalled=true;" +
      "function onWheel(e){" +
      "if(!window.__zenmetixZoomEnabled)return;" +
      "if(!e.ctrlKey){if((window.__zenmetixZoom||1)<=1)return;e.preventDefault();var d=e.deltaY/(window.__zenmetixZoom||1);if(e.shiftKey)pan(-d,0);else pan(0,-d);return;}" +
      "e.preventDefault();" +
      "var z=e.deltaY<0?window.__zenmetixZoom*step:window.__zenmetixZoom/step;" +
      "if(z<1)z=1;if(z>maxZoom)z=maxZoom;if(z===window.__zenmetixZoom)return;" +
      "var vv=window.visualViewport;" +
      "pending=vv?{x:e.clientX,y:e.clientY,s:vv.scale,ox:vv.offsetLeft,oy:vv.offsetTop}:null;" +
      "window.__zenmetixZoom=z;apply(z);pan(0,0);" +
      "}" +
      "function installWheel(){" +
      "try{window.removeEventListener('wheel',onWheel,true);}catch(e){}" +
      "window.addEventListener('wheel',onWheel,{passive:false,capture:true});" +
      "}" +
      "window.__zenmetixInstallWheel=installWheel;" +
      "installWheel();" +
      "window.addEventListener('resize',installWheel);" +
      "if(window.visualViewport)window.visualViewport.addEventListener('resize',anchorPending);" +
      "})();";

    /// <summary>
    /// Placeholders are replaced as plain text, and none is a prefix of another, so the order does
    /// not matter. Invariant culture keeps "5.0", where some locales would emit "5,0", which
    /// JavaScript reads as a comma expression. "0.0" rounds to one decimal, so a step such as 1.25
    /// would not survive.
    /// </summary>
    public static string Build(bool isZoomEnabled) =>
      ScriptTemplate
        .Replace("@enabled", isZoomEnabled ? "true" : "false")
        .Replace("@maxZoom", MaximumZoom.ToString("0.0", CultureInfo.InvariantCulture))
        .Replace("@step", ZoomStep.ToString("0.0", CultureInfo.InvariantCulture));
  }
}
