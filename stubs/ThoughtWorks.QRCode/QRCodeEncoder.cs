// Stand-in for ThoughtWorks.QRCode.Codec.QRCodeEncoder (not served by NuGet): only the members that
// WebPrintTool calls, handing the encoding on to QRCoder.
using System.Drawing;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    /// <summary>
    /// 二维码编码器
    /// </summary>
    public class QRCodeEncoder
    {
        /// <summary>
        /// 编码模式（QRCoder 按内容自行选择）
        /// </summary>
        public enum ENCODE_MODE
        {
            NUMERIC
        }

        /// <summary>
        /// 纠错级别，顺序同 QRCoder 的 ECCLevel
        /// </summary>
        public enum ERROR_CORRECTION
        {
            L,
            M,
            Q,
            H
        }

        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        /// <summary>
        /// 每个模块的像素数
        /// </summary>
        public int QRCodeScale { get; set; }
        /// <summary>
        /// 版本，0 为自动
        /// </summary>
        public int QRCodeVersion { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }

        /// <summary>
        /// 生成二维码图片
        /// </summary>
        public Bitmap Encode(string content)
        {
            QRCodeGenerator.ECCLevel level = (QRCodeGenerator.ECCLevel)(int)QRCodeErrorCorrect;
            int version = QRCodeVersion > 0 ? QRCodeVersion : -1;
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, level, false, false, QRCodeGenerator.EciMode.Default, version))
            using (QRCoder.QRCode code = new QRCoder.QRCode(data))
            {
                return code.GetGraphic(QRCodeScale);
            }
        }
    }
}
