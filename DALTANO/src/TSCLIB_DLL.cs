using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace DALTANO
{
    public class TSCLIB_DLL
    {
        [DllImport("TSCLIB.dll")]
        public static extern int about();

        /// <summary>
        /// To communicate from Windows Driver, this function has to be called to create a object to gain access to the usb device. Note that this function has to be the first of all the DLL functions to be called, otherwise all the DLL functions that being called after would not be executed.
        /// </summary>
        /// <param name="printername">
        /// Specify the name of printer driver to be opened. 
        /// </param>
        /// <returns>Returns 1 for success, 0 for failure. </returns>
        [DllImport("TSCLIB.dll")]
        public static extern int openport(string printername);

        /// <summary>
        /// To print the 1D barcode that already saved in the printer.
        /// </summary>
        /// <param name="x"> X-coordinate of the 1D barcode, 1 dot = 1/8 mm. </param>
        /// <param name="y"> Y-coordinate of the 1D barcode, 1 dot = 1/8 mm. </param>
        /// <param name="type">Specifies the type of barcode below. 
        /// 128 = Code 128 subset B auto mode
        /// 128M = Code 128 subset B auto mode
        /// EAN128 = UCC/EAN 128
        /// 25 = Interleaved 2 of 5
        /// 25C = Interleaved 2 of 5 with checksum
        /// 39 = Code 39
        /// 39C = Code 39 with checksum
        /// 93 = Code 93
        /// UPCA=UCC UPC-A
        /// UPCA2=Input must be 2 digit, add to UPCA
        /// UPCA5=Input must be 5 digit, add to UPCA2
        /// UPCE=UCC UPC- E
        /// UPCE2=Input must be 2 digit, add to UPCE
        /// UPCE5=Input must be 5 digit, add to UPCE2
        /// CODA=Codabar
        /// </param>
        /// <param name="height">Height of the specified barcode.</param>
        /// <param name="readable">Specifies if the barcode is human readable .
        /// 0 = Barcode readable off
        /// 1 = Barcode readable on
        /// 2 = Barcode readable on and extends to machine/software-readable codes from the UPC and EAN/JAN family
        /// 3 = Print only human readable message
        /// 4 = When selecting UPCE,include check sum and “>”and“<” sign.
        /// 5 = For CODE128 only,barcode is readable on and contained the subset A,B,C of data matrix function.
        /// All other subsets will ignored by printer
        /// </param>
        /// <param name="rotation">Specifies the orientation of 1D barcode.
        /// 0 = No rotation
        /// 90 = 90 degrees clockwise rotation
        /// 180 = 180 degrees clockwise rotation
        /// 270 = 270 degrees clockwise rotation</param>
        /// <param name="narrow">Specifies the width of thin bar on module.</param>
        /// <param name="wide">Specifies the width of thick bar on module.</param>
        /// <param name="code">String inside the barcode.</param>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int barcode(String x, String y, String type, String height, String readable, String rotation,
  String narrow, String wide, String code);

        /// <summary>
        /// Clear image buffer
        /// </summary>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int clearbuffer();

        /// <summary>
        /// To close the port that previously setup with openport function. 
        /// </summary>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int closeport();

        /// <summary>
        /// Download the PCX graphic file(.pcx) to printer.
        /// </summary>
        /// <param name="filename">Full path and filename of the PCX graphic file to be downloaded. 
        /// Please be noted that only PCX graphic format is supported.</param>
        /// <param name="image_name">DOWNLOAD graphic indentifier (up to 8 characters) that given by user, and also the image name. </param>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int downloadpcx(String filename, String image_name);

        ///<summary >
        ///To advances label(with feed) to next print position.
        ///</summary>
        ///<returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int formfeed();

        ///<summary >
        ///Disable the back feed function of Gap and Black mark printing (for TSPL printer mode only).
        ///</summary>
        ///<returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int nobackfeed();

        /// <summary>
        /// To print printer-resident font. Please be noted that the input can only be in upper case.
        /// </summary>
        /// <param name="x">X-coordinate of the string output, 1 dot = 1/8 mm.</param>
        /// <param name="y">Y-coordinate of the string output, 1 dot = 1/8 mm.</param>
        /// <param name="fonttype">The Printer-resident font type : Fonttype can be 1~5.</param>
        /// <param name="rotation">Specifies the orientation of text.
        /// 0 = No rotation
        /// 90 = 90 degrees clockwise rotation
        /// 180 = 180 degrees clockwise rotation
        /// 270 = 270 degrees clockwise rotation
        /// </param>
        /// <param name="xmul">Specifies the X-direction multiplication factor for character . Range from 1~8. </param>
        /// <param name="ymul">Specifies the Y-direction multiplication factor for character . Range from 1~8. </param>
        /// <param name="text">String to be printed.</param>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int printerfont(String x, String y, String fonttype, String rotation, String xmul, String ymul,
  String text);

        /// <summary>
        /// Print out the image buffer. The feeding distance of label will go to the position of next label’s top of the form(and back a little for a short distance with the thermal transfer printer).
        /// </summary>
        /// <param name="set">Sets the number of sets of label to print..</param>
        /// <param name="copy">Sets the number of copies of label to print.</param>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int printlabel(String set, String copy);

        /// <summary>
        /// To send user-defined command to the printer.
        /// </summary>
        /// <param name="printercommand">User-defined command.</param>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int sendcommand(String printercommand);

        /// <summary>
        /// To setup the label setting, including label width, label height, print speed, print density, label sensor, label gap and etc..
        /// </summary>
        /// <param name="width">Label width (support values in mm).</param>
        /// <param name="height">Label height (support values in mm).</param>
        /// <param name="speed">see Printer Specification</param>
        /// <param name="density">
        /// Print density
        /// 0 = printing head coldest
        /// 10 = printing head hottest
        /// 15 = printing head burnt. Please wait for 30 seconds for next function, otherwise it may cause the printer to be damaged. 
        /// </param>
        /// <param name="sensor">
        /// Select the media sensor loaded for the printer.
        /// 0 = gap sensor
        /// 1 = black mark sensor
        /// 2 = continuous form sensor(TDP-303 and LP-3100 series)
        /// 3 = gap-less sensor (TP-302 series for thermal printer only)
        /// </param>
        /// <param name="vertical">Vertical gap of the labels(media) in mm. Take off sensor label and get exact distance.</param>
        /// <param name="offset">Horizontal offset of the label(media)</param>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int setup(String width, String height, String speed, String density, String sensor,
  String vertical, String offset);

        /// <summary>
        /// To print printer windows font. It is required to set function "windowsfont" before calling this function.
        /// </summary>
        /// <param name="x">The x-coordinate of the starting position of the text.</param>
        /// <param name="y">The y-coordinate of the starting position of the text.</param>
        /// <param name="fontheight">The height of the font (in dots), value from 0 to 255.</param>
        /// <param name="rotation">
        /// Specifies the orientation of text.
        /// 0 = No rotation
        /// 90 = 90 degrees clockwise rotation
        /// 180 = 180 degrees clockwise rotation
        /// 270 = 270 degrees clockwise rotation
        /// </param>
        /// <param name="fontstyle">
        /// Specifies the font style of windows font.
        /// 0 = normal
        /// 1 = italic
        /// </param>
        /// <param name="fontunderline">
        /// Specifies the font style of windows font.
        /// 0 = no underline
        /// 1 = with underline
        /// </param>
        /// <param name="szFaceName">Specifies the typeface name of windows font. E.g.:”黑体”。Default:font name “Arial”.</param>
        /// <param name="content">String to be printed.</param>
        /// <returns>Returns 1 for success, 0 for failure.</returns>
        [DllImport("TSCLIB.dll")]
        public static extern int windowsfont(int x, int y, int fontheight, int rotation, int fontstyle,
         int fontunderline, String szFaceName, String content);

        /// <summary>
        /// openport has to run before any other TSCLIB call. The settings below are raw TSPL
        /// commands that configure a 50 x 20 mm label with a 2 mm gap.
        /// </summary>
        public static void openportExt()
        {
            openport("TSC TTP-244 Pro");
            sendcommand("SIZE 50 mm,20 mm");
            sendcommand("GAP 2 mm,0");
            sendcommand("SPEED 4");
            sendcommand("DENSITY 7");
            sendcommand("DIRECTION 1");

            // REFERENCE shifts the print origin by 3 mm on each axis, so every later coordinate is
            // measured from that point.
            sendcommand("REFERENCE 3 mm,3 mm");

            // CLS clears the image buffer so the first label starts empty.
            sendcommand("CLS");
        }

        public static void printVehicleCode(string x, string y, string h, string w, string h1, string copy, string txt, string value)
        {
            // The buffer is cleared before each label; otherwise content drawn for the previous
            // label would print again.
            sendcommand("CLS");
            printlabel("1", copy);
        }

        /// <summary>
        /// Coordinates are in dots at 8 dots per mm, so x = 56 is 7 mm from the origin. txt must
        /// not be null, because Equals is called on it.
        /// </summary>
        public static void printFinanceCode(string txt, string value)
        {
            sendcommand("CLS");
            // Code 128 with a height of 64 dots (8 mm), human-readable text on, and narrow/wide
            // bar widths of 1 and 2.
            barcode("56", "32", "128", "64", "1", "0", "1", "2", value);
            if (!txt.Equals(""))
            {
                // The caption is drawn at y = 0, above the barcode at y = 32. The font is 24 dots
                // tall, so the caption fits in that space.
                windowsfont(56, 0, 24, 0, 0, 0, "黑体", txt);
            }
            printlabel("1", "1");
        }

        /// <summary>
        /// All numeric arguments are passed as strings. Convert.ToInt32 throws FormatException if
        /// x, y or h is not an integer.
        /// </summary>
        public static void printFinanceCode(string x, string y, string h, string w, string h1, string copy, string txt, string value)
        {
            sendcommand("CLS");
            barcode(x, y, "128", h, "0", "0", w, h1, value);
            // The value text goes 8 dots below the bar bottom. For example, y = 10 and h = 64 give
            // 10 + 8 + 64 = 82.
            int valueY = Convert.ToInt32(y) + 8 + Convert.ToInt32(h);
            if (!txt.Equals(""))
            {
                windowsfont(Convert.ToInt32(x), 0, 24, 0, 0, 0, "黑体", txt);
            }
            windowsfont(Convert.ToInt32(x), valueY, 24, 0, 0, 0, "黑体", value);

            printlabel("1", copy);
        }

        /// <summary>
        /// 产品详情标签打印
        /// </summary>
        /// <param name="x">条码图片横坐标</param>
        /// <param name="y">条码图片纵坐标</param>
        /// <param name="h">条码图片高度</param>
        /// <param name="copy">打印份数</param>
        /// <param name="txt">标签右上角显示文字</param>
        /// <param name="value">条码值</param>
        /// <param name="qrX">二维码图片横坐标</param>
        /// <param name="qrY">二维码图片纵坐标</param>
        /// <param name="printTxt">是否打印标签说明文字</param>
        /// <param name="printBarCode">是否打印条码</param>
        /// <param name="printQRCode">是否打印二维码</param>
        public static void printFinanceCode2(int x, int y, int h, int copy, string txt, string value, int qrX, int qrY,
            bool printTxt, bool printBarCode, bool printQRCode)
        {
            // space is the vertical gap, in dots, between stacked elements.
            int space = 2;
            sendcommand("CLS");
            int nextX = x;
            int nextY = y;
            if (printTxt)
            {
                windowsfont(nextX,nextY,24,0,0,0,"黑体", "机型:"+txt);
                // Each element advances nextY by its height plus the gap. For example, y = 10 with
                // 24-dot text puts the barcode at 36.
                nextY = nextY + 24 + space;
            }
            if (printBarCode)
            {
                barcode(nextX.ToString(), nextY.ToString(), "128", h.ToString(), "0", "0", "1","2",value);
                // The readable value is drawn below the bars. For example, nextY = 36 and h = 64
                // put the text at 102.
                int txtY = nextY + h + space;
                windowsfont(nextX, txtY, 24, 0, 0, 0, "黑体", value);
            }

            // The QR code uses its own coordinates and does not follow nextY, so its position does
            // not depend on which other elements are printed.
            if (printQRCode)
            {
                // The parameters are error correction level H, cell width 2, auto mode, no
                // rotation, model 2 and mask 7. The value is quoted, so its quotes must be
                // escaped.
                sendcommand("QRCODE " + qrX.ToString() + "," + qrY.ToString()
                    +",H,2,A,0,M2,S7,\"" + EscapeQuotes(value) + "\"");
            }
            printlabel("1", copy.ToString());
        }

        /// <summary>
        /// 打印SIM标签
        /// </summary>
        /// <param name="imei">IMEI值</param>
        /// <param name="id">ID值</param>
        /// <param name="qrX">二维码横坐标</param>
        /// <param name="qrY">二维码纵坐标</param>
        /// <param name="qrW">二维码宽度</param>
        /// <param name="tX">文字横坐标</param>
        /// <param name="tY">文字纵坐标</param>
        /// <param name="copy">打印数量</param>
        public static void PrintSIMInfo(string imei,string id,int qrX,int qrY,
            int qrW,int tX,int tY,int copy)
        {
            sendcommand("CLS");
            // The QR content is the IMEI and the ID joined by a slash, so a slash inside either
            // value makes the boundary between them ambiguous.
            var content = imei + "/" + id;
            // The module width qrW controls the QR size. The error correction level and mask are
            // the same as on the product label.
            sendcommand("QRCODE " + qrX.ToString() + "," + qrY.ToString()
                    + ",H," + qrW.ToString() + ",A,0,M2,S7,\"" + EscapeQuotes(content) + "\"");
            int nX = tX;
            int nY = tY;
            
            // Font style 2 is passed for both lines. Each line is 24 dots tall, so the ID line
            // starts right below the IMEI line.
            windowsfont(nX, nY, 24, 0, 2, 0, "Arial", "IMEI:"+imei);
            nY += 24;
            windowsfont(nX, nY, 24, 0, 2, 0, "Arial", "ID:" + id);

            printlabel("1", copy.ToString());
        }

        public static void closeportExt()
        {
            closeport();
        }

        //TSPL字符串内双引号需写作\["]
        private static string EscapeQuotes(string text)
        {
            return text == null ? text : text.Replace("\"", "\\[\"]");
        }


    }


}
