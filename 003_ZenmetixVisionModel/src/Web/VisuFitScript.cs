/*
 * Produces, once per process, a self-installing JavaScript snippet that scales the largest visible
 * element of a fixed-layout page to fit the window, centred, with an optional user zoom multiplied
 * on top. The script keeps its state and entry points on window (__zenmetixFit,
 * __zenmetixFitFromWindow, __zenmetixResetFit, __zenmetixRefreshFit, __zenmetixSetUserZoom) so a
 * host can call them later. It refits on resize, on orientation change, when the fitted element is
 * removed, and at a few fixed delays after start.
 */
using System.Globalization;
using System.Linq;

namespace Zenmetix.Vision.Model.Web
{
  /// <summary>
  /// Only Script is public, and the host injects that string. Inside it, init polls every 50 ms
  /// until document.body exists. It then pins html and body to the viewport with overflow hidden
  /// and places the root absolutely at 50%/50% with translate(-50%,-50%) before scaling.
  /// </summary>
  public static class VisuFitScript
  {
    /// <summary>
    /// Caps the fit scale before the user zoom is applied, so the final scale can exceed it. It is
    /// written into the script as 4.0 in invariant format so a comma-decimal culture cannot break
    /// the JavaScript.
    /// </summary>
    private const double MaximumFitScale = 4.0;

    /// <summary>
    /// Concatenates the script text. The only C# values spliced in are the scale cap and one
    /// setTimeout call per entry of StartupFitDelays, such as setTimeout(fitFromWindow,100); for
    /// the first delay. fitFromWindow does nothing while visualViewport.scale differs from 1 by
    /// more than 0.01.
    /// </summary>
    private static string Build()
    {
      // Responsive pages (viewport meta contains width=device-width) are left
      // untouched; the fit logic below only modifies fixed-layout pages.
      var startupFitSchedule = string.Concat(StartupFitDelays.Select(
        delay => "setTimeout(fitFromWindow," + delay.ToString(CultureInfo.InvariantCulture) + ");"));
      // A second injection finds __zenmetixFitInstalled, only refreshes the fit and returns, so
      // listeners are never added twice. The root is the body child with the largest on-screen
      // area, skipping script, style, link, meta and noscript; its natural size comes from
      // offsetWidth and offsetHeight, which ignore CSS transforms. Example: a 1200x800 window and
      // an 800x600 root give min(1.5, 1.333) = 1.333, and a user zoom of 2 makes that 2.667.
      // Identical inputs are skipped via the last* values. setUserZoom records the origin only
      // when rising from 1, as a clamped percentage: a click at x 300 on a root at left 100, width
      // 800 gives 25%.
      return
        "(function(){" +
        "if(window.__zenmetixFitInstalled){" +
        "if(typeof window.__zenmetixRefreshFit==='function')window.__zenmetixRefreshFit();return;" +
        "}window.__zenmetixFitInstalled=true;" +
        "function init(){" +
        "var body=document.body;" +
        "if(!body){setTimeout(init,50);return;}" +
        "var html=document.documentElement;" +
        "var maxScale=" + MaximumFitScale.ToString("0.0", CultureInfo.InvariantCulture) + ";" +
        "var cachedRoot=null;" +
        "var natW=0,natH=0;" +
        "var lastW=null,lastH=null,lastScale=null,lastOrigin=null;" +
        "if(typeof window.__zenmetixUserZoom!=='number')window.__zenmetixUserZoom=1;" +
        "if(typeof window.__zenmetixZoomOriginX==='undefined')window.__zenmetixZoomOriginX=null;" +
        "if(typeof window.__zenmetixZoomOriginY==='undefined')window.__zenmetixZoomOriginY=null;" +
        "function isResponsive(){" +
        "try{var vp=document.querySelector('meta[name=\"viewport\"]');" +
        "if(!vp)return false;" +
        "return (vp.getAttribute('content')||'').indexOf('width=device-width')!==-1;" +
        "}catch(e){return false;}" +
        "}" +
        "function setLayout(){" +
        "try{" +
        "html.style.setProperty('margin','0','important');" +
        "html.style.setProperty('padding','0','important');" +
        "html.style.setProperty('height','100%','important');" +
        "html.style.setProperty('width','100%','important');" +
        "html.style.setProperty('overflow','hidden','important');" +
        "body.style.setProperty('margin','0','important');" +
        "body.style.setProperty('padding','0','important');" +
        "body.style.setProperty('width','100vw','important');" +
        "body.style.setProperty('height','100vh','important');" +
        "body.style.setProperty('overflow','hidden','important');" +
        "body.style.setProperty('position','relative','important');" +
        "}catch(e){}" +
        "}" +
        "function findRoot(){" +
        "if(cachedRoot&&cachedRoot.isConnected)return cachedRoot;" +
        "var best=null,bestArea=0;" +
        "for(var i=0;i<body.children.length;i++){" +
        "var c=body.children[i];" +
        "var t=c.tagName;" +
        "if(t==='SCRIPT'||t==='STYLE'||t==='LINK'||t==='META'||t==='NOSCRIPT')continue;" +
        "var r=c.getBoundingClientRect();" +
        "if(r.width<=0||r.height<=0)continue;" +
        "var a=r.width*r.height;" +
        "if(a>bestArea){bestArea=a;best=c;}" +
        "}" +
        "if(best!==cachedRoot){cachedRoot=best;natW=0;natH=0;}" +
        "return best;" +
        "}" +
        "function applyFit(viewportW,viewportH){" +
        "try{" +
        "if(viewportW<=0||viewportH<=0)return;" +
        "if(isResponsive())return;" +
        "setLayout();" +
        "var v=findRoot();" +
        "if(!v)return;" +
        "if(natW<=0||natH<=0){" +
        "natW=v.offsetWidth||v.scrollWidth||0;" +
        "natH=v.offsetHeight||v.scrollHeight||0;" +
        "}" +
        "if(natW<=0||natH<=0)return;" +
        "var s=Math.min(viewportW/natW,viewportH/natH);" +
        "if(s>maxScale)s=maxScale;" +
        // Apply the user's zoom multiplier (Ctrl+scroll / Ctrl+=); it rides on top of the fit.
        "s=s*window.__zenmetixUserZoom;" +
        // Zoom toward where the user pointed; centre the element at small zoom (original behaviour).
        "var origin=(window.__zenmetixUserZoom>1&&window.__zenmetixZoomOriginX!==null)" +
        "?(window.__zenmetixZoomOriginX+'% '+window.__zenmetixZoomOriginY+'%'):'center center';" +
        "if(viewportW===lastW&&viewportH===lastH&&s===lastScale&&origin===lastOrigin)return;" +
        "lastW=viewportW;lastH=viewportH;lastScale=s;lastOrigin=origin;" +
        "v.style.setProperty('position','absolute','important');" +
        "v.style.setProperty('top','50%','important');" +
        "v.style.setProperty('left','50%','important');" +
        "v.style.setProperty('right','auto','important');" +
        "v.style.setProperty('bottom','auto','important');" +
        "v.style.setProperty('margin','0','important');" +
        "v.style.setProperty('transform-origin',origin,'important');" +
        "v.style.setProperty('transform','translate(-50%,-50%) scale('+s+')','important');" +
        "}catch(e){}" +
        "}" +
        // When the WebView is page-zoomed the fit from the window size is skipped.
        "function isPageScaled(){" +
        "var v=window.visualViewport;" +
        "return !!v&&typeof v.scale==='number'&&Math.abs(v.scale-1)>0.01;" +
        "}" +
        "function fitTo(viewportW,viewportH){applyFit(viewportW,viewportH);}" +
        "function fitFromWindow(){" +
        // When page zoom is off, feed the fit logic the layout viewport.
        "if(isPageScaled())return;" +
        "fitTo(window.innerWidth,window.innerHeight);" +
        "}" +
        "function refreshFit(){" +
        "cachedRoot=null;natW=0;natH=0;lastW=null;lastH=null;lastScale=null;lastOrigin=null;" +
        "fitFromWindow();" +
        "}" +
        "function resetFit(){" +
        "window.__zenmetixUserZoom=1;window.__zenmetixZoomOriginX=null;window.__zenmetixZoomOriginY=null;refreshFit();" +
        "}" +
        // Zoom: scale the overlay further around the clicked point and re-fit.
        // Returns false when there is nothing to do so the host can fall back to page zoom.
        "function setUserZoom(z,clientX,clientY){" +
        "if(typeof z!=='number'||!isFinite(z))return false;" +
        "if(z<1)z=1;" +
        "if(isResponsive())return false;" +
        "var v=findRoot();if(!v)return false;" +
        "if(z<=1){window.__zenmetixZoomOriginX=null;window.__zenmetixZoomOriginY=null;}" +
        "else if(window.__zenmetixUserZoom<=1&&typeof clientX==='number'&&typeof clientY==='number'){" +
        "var r=v.getBoundingClientRect();" +
        "if(r.width>0&&r.height>0){" +
        "window.__zenmetixZoomOriginX=Math.max(0,Math.min(100,((clientX-r.left)/r.width)*100));" +
        "window.__zenmetixZoomOriginY=Math.max(0,Math.min(100,((clientY-r.top)/r.height)*100));" +
        "}}" +
        "window.__zenmetixUserZoom=z;" +
        "fitFromWindow();" +
        "return true;" +
        "}" +
        "function onViewportChanged(){" +
        // A fresh layout (resize / orientation / rotate) invalidates any user zoom.
        "window.__zenmetixUserZoom=1;window.__zenmetixZoomOriginX=null;window.__zenmetixZoomOriginY=null;" +
        "fitFromWindow();" +
        "}" +
        "function onBodyMutated(){" +
        "if(!cachedRoot||!cachedRoot.isConnected)refreshFit();" +
        "}" +
        "window.__zenmetixFit=fitTo;" +
        "window.__zenmetixFitFromWindow=fitFromWindow;" +
        "window.__zenmetixResetFit=resetFit;" +
        "window.__zenmetixRefreshFit=refreshFit;" +
        "window.__zenmetixSetUserZoom=setUserZoom;" +
        "try{if(window.MutationObserver)" +
        "new MutationObserver(onBodyMutated).observe(body,{childList:true});}catch(e){}" +
        "window.addEventListener('resize',onViewportChanged,true);" +
        "window.addEventListener('orientationchange',onViewportChanged,true);" +
        "fitFromWindow();" +
        // Retry because the page often finishes laying out, or changes its own viewport after
        // load, after the initial fit runs.
        startupFitSchedule +
        "}" +
        "try{init();}catch(e){}" +
        "})();";
    }

    // Retry because the page often finishes laying out after the initial fit runs.
    private static readonly int[] StartupFitDelays = new[] { 100, 500, 1500 };

    /// <summary>
    /// StartupFitDelays is declared above this field, so static initialization fills it before
    /// Build runs. Placing Script first would pass null to Select and fail the type initializer.
    /// </summary>
    public static readonly string Script = Build();
  }
}
