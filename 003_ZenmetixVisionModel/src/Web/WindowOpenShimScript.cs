namespace Zenmetix.Vision.Model.Web;

/// <summary>
/// Source for the <c>window.open</c> shim that opens the target natively and
/// returns a never-closed stand-in window object.
/// </summary>
public static class WindowOpenShimScript
{
    /// <summary>
    /// Guarded by a flag so it installs once. Calls the original open, then returns an object whose
    /// closed is always false and whose methods do nothing, so page code that checks the returned
    /// window keeps running. Errors are swallowed so the page is never broken.
    /// </summary>
    public const string Script =
        "(function(){try{if(window.__zenmetixOpenShim)return;window.__zenmetixOpenShim=true;"
      + "var nativeOpen=window.open.bind(window);"
      + "window.open=function(url,target,features){"
      + "try{nativeOpen(url,target,features);}catch(e){}"
      + "return{closed:false,close:function(){},focus:function(){},blur:function(){},"
      + "opener:null,document:null,"
      + "location:{href:url||'',replace:function(){},assign:function(){}}};"
      + "};"
      + "}catch(e){}})();";
}
