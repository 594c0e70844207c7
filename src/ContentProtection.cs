/*
 * Defines only a result enum that tells whether multi-monitor window protection was enabled or was
 * refused because DWM composition is off.
 */
namespace TelraVo
{
    public class ContentProtection
    {
        /// <summary>複数のモニタに跨る時に型枠が表示されないようにする機能が有効になったか</summary>
        public enum ProtectResult
        {
            /// <summary>成功</summary>
            Succeeded,

            /// <summary>DWMの機能が無効</summary>
            DwmCompositionDisabled,
        }
    }
}
