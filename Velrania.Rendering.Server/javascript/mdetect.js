/* Stand-in for MDetect (mobile detection; no registry serves it): the checks read the user agent. */
var uagent = navigator.userAgent.toLowerCase();
function DetectIphoneOrIpod() { return uagent.indexOf("iphone") > -1 || uagent.indexOf("ipod") > -1; }
function DetectIpad() { return uagent.indexOf("ipad") > -1; }
function DetectAndroid() { return uagent.indexOf("android") > -1; }
function DetectTierTablet() { return DetectIpad() || (DetectAndroid() && uagent.indexOf("mobile") < 0); }
function DetectTierIphone() { return DetectIphoneOrIpod() || (DetectAndroid() && uagent.indexOf("mobile") > -1); }
