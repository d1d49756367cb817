/*
 * Turns element positions inside a browser window into screen coordinates for click and key-press
 * simulation, and acts only while the injected recorder reports that it is recording. A click
 * point is first scaled by the page zoom and moved two pixels right and down. Both the click and
 * key paths then go through GetRelativeToScreenElementPoint, which maps client coordinates to the
 * screen and logs each intermediate point. The text overload of the key press reduces its string
 * to a virtual key code and reuses the key-code overload.
 */
using System.Drawing;
using System.Linq;
using NLog;
using Cyvovel.Infra.Log;
using TelraVan.Interfaces;
using TelraVan.WebRecorder;
using POINT = TelraVan.WebRecorder.POINT;
using WebRecorderUtils;

namespace PlayerLogic.WebPlayer
{
    public class WebRecorderEventSimulator
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IWebRecorder webRecorder;
        
        public WebRecorderEventSimulator(IWebRecorder webRecorder)
        { 
            this.webRecorder = webRecorder;
        }

        /// <summary>
        /// zoom is a multiplier applied to elementPoint, so 1.0 leaves the coordinates unchanged.
        /// </summary>
        public void SimulateMouseClickEvent(nint currentBrowserHwnd, Point elementPoint, double zoom, bool isSelectSimulatedEvent = false, nint domBrowserHwndForSimulatedEvent = default)
        {
            if (webRecorder.IsRecording)
            {
                try
                {
                    // A NullReferenceException while logging is caught and logged, so it does not
                    // stop the coordinate calculation.
                    logger.Debug(LogCyvovelContext.Player, "SimulateMouseClickEvent, Point before zoom: (" + elementPoint.X.ToString() + "," + elementPoint.Y.ToString() + ")");
                }
                catch (System.NullReferenceException e)
                {
                    logger.Error(e, LogCyvovelContext.Player);
                }
                
                Point pointRelativeToZoom = GetPointRelativeToZoom(elementPoint, zoom);
                // For example, (100, 50) at zoom 1.25 scales to (125, 62) and is then offset to
                // (127, 64).
                Point simulatedClickPointAfterZoom = new Point(pointRelativeToZoom.X + 2, pointRelativeToZoom.Y + 2);
                try
                {
                    logger.Debug(LogCyvovelContext.Player, "SimulateMouseClickEvent, Point after zoom: (" + simulatedClickPointAfterZoom.X.ToString() + "," + simulatedClickPointAfterZoom.Y.ToString() + ")");
                }
                catch (System.NullReferenceException e)
                {
                    logger.Error(e, LogCyvovelContext.Player);
                }

                
                POINT point = GetRelativeToScreenElementPoint(currentBrowserHwnd, simulatedClickPointAfterZoom);    
            }

        }

        public void SimulateKeyboardPressEvent(nint currentBrowserHwnd, Point elementPoint, uint keyCode)
        {
            if (webRecorder.IsRecording)
            {
                POINT point = GetRelativeToScreenElementPoint(currentBrowserHwnd, elementPoint);    
            }
        }

        public void SimulateKeyboardPressEvent(nint currentBrowserHwnd, Point elementPoint, string textValue)
        {
            if (webRecorder.IsRecording)
            {
                // Only the first character is converted, and an empty string gives the default
                // char '\0' from FirstOrDefault.
                var keycode = ExternalImports.ConvertCharToVirtualKey(textValue.FirstOrDefault());
                SimulateKeyboardPressEvent(currentBrowserHwnd, elementPoint, keycode);
            }
        }

        private POINT GetRelativeToScreenElementPoint(nint browserHwnd, Point elementPoint)
        {
            // POINT copies the Point coordinates into lowercase fields and is passed by ref below,
            // so the call can overwrite it with screen coordinates.
            POINT point = new POINT() { x = elementPoint.X, y = elementPoint.Y };
            try
            {
                logger.Debug(LogCyvovelContext.Player, "GetRelativeToScreenElementPoint browserHwnd " + browserHwnd.ToString());
            }
            catch(System.NullReferenceException e)
            {
                logger.Error(e, LogCyvovelContext.Player);
            }
            
            // The input point is relative to browserHwnd's client area, so the same element point
            // maps to different screen positions as the window moves.
            ExternalImports.ClientToScreen(browserHwnd, ref point);

            try
            {
                logger.Debug(LogCyvovelContext.Player, "GetRelativeToScreenElementPoint " + point.x.ToString() + "," + point.y.ToString());
            }
            catch(System.NullReferenceException e)
            {
                logger.Error(e, LogCyvovelContext.Player);
            }
            return point;
        }

        private Point GetPointRelativeToZoom(Point point, double zoomRatio)
        {
            // The (int) casts truncate toward zero, so 62.5 becomes 62 instead of being rounded.
            return new Point((int)(point.X * zoomRatio), (int)(point.Y * zoomRatio));
        }
    }

}
