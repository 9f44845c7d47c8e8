/*
 * Plays sounds and holds text styling. PlaySound sends system sound aliases and WAV files to the
 * Win32 PlaySound call asynchronously, or stops them, and turns a failed call into a
 * Win32Exception; names ending in .mp3 go to F.PlayMp3File instead. TextStyle keeps a font,
 * brushes and colour tables. Its Font, FontSize and Style setters each build a new Font from the
 * current one, so TextFont must be set before any of them is used.
 */
using System;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Media;

namespace Calnodex.Audio
{
    public sealed class PlaySound
    {
        // This class is not intended for instantiation.
        private PlaySound()
        {

        }

        /// <summary>
        /// 播放系统声音文件.
        /// </summary>
        /// <param name="systemSoundName">系统声音文件名.</param>
        public static void PlaySystemSound(string systemSoundName)
        {
            // SND_ASYNC returns at once while the sound plays, and SND_NODEFAULT plays no fallback
            // sound when the alias is not found.
            uint result = NativeMethods.PlaySound(systemSoundName, IntPtr.Zero, NativeMethods.PlaySoundFlagS.SND_ASYNC | NativeMethods.PlaySoundFlagS.SND_NODEFAULT | NativeMethods.PlaySoundFlagS.SND_PURGE | NativeMethods.PlaySoundFlagS.SND_ALIAS);
            // A zero result means failure, and the last Win32 error code from the call is
            // reported.
            if (result == 0)
            {
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }


        /// <summary>
        /// 停止所有声音播放.
        /// </summary>
        public static void StopAllSounds()
        {
            uint result = NativeMethods.PlaySound(null, IntPtr.Zero, NativeMethods.PlaySoundFlagS.SND_PURGE);
            if (result == 0)
            {
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// 播放声音文件.
        /// </summary>
        /// <param name="soundFileName">声音文件名.</param>
        public static void PlaySoundFile(string soundFileName)
        {
            // The suffix test ignores case, so a name ending in .MP3 also goes to
            // F.PlayMp3File.
            if (soundFileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                F.PlayMp3File(soundFileName);
                return;
            }
            // SND_FILENAME makes the name a file path rather than an alias.
            uint result = NativeMethods.PlaySound(soundFileName, IntPtr.Zero, NativeMethods.PlaySoundFlagS.SND_ASYNC | NativeMethods.PlaySoundFlagS.SND_NODEFAULT | NativeMethods.PlaySoundFlagS.SND_PURGE | NativeMethods.PlaySoundFlagS.SND_FILENAME);
            if (result == 0)
            {
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

        }
    }
}

namespace Calnodex
{
    public class TextStyle
    {
        public string Font
        {
            get {
                return _Font; 
            }
            set
            {
                _Font = value;
                 // The value is split on commas into a name; a name and size; or a name, size and
                 // style. Any other count stores the text without changing TextFont.
                 string[] vs = _Font.Split(',');
                 if (vs.Length == 1)
                 {
                     TextFont = new Font(vs[0], TextFont.Size, TextFont.Style);
                     CalTextSize();
                     return;
                 }
                 if (vs.Length == 2)
                 {
                     // Example: "Arial,12" keeps the current style and sets the size to 12, parsed
                     // by F.StringToFloat.
                     TextFont = new Font(vs[0], F.StringToFloat(vs[1]), TextFont.Style);
                     CalTextSize();
                     return;
                 }
                 if (vs.Length == 3)
                 {
                     // The style parsed from the third part replaces the current one.
                     FontStyle style = DrawEx.GetFontStyle(vs[2]);
                     TextFont = new Font(vs[0], F.StringToFloat(vs[1]), style);
                     CalTextSize();
                    
                 }
            } }
        public float FontSize
        {
            get {
                return TextFont.Size;
            }
            set
            {
                TextFont = new Font(TextFont.Name,value, TextFont.Style);
                CalTextSize();
            }
        }
        public string Style
        {
            get
            {
                // Returns the enum text, such as "Bold, Italic", which may differ from the text
                // given to the setter.
                return TextFont.Style.ToString();
            }
            set
            {
                // The given style replaces the current one, so "regular" clears bold and italic.
                FontStyle style = DrawEx.GetFontStyle(value);
                TextFont = new Font(TextFont.Name, TextFont.Size, style);
                CalTextSize();
            }
        }
        private string _Font = "";
        public Font TextFont;
        public Brush TextBrush;
        public Brush HolderBrush;
        public Brush[] Colors;
        public byte[] ColorsMap;
        public Brush FillBackColor;

        private void CalTextSize()
        {
            
        }

        public TextStyle Clone()
        {
            // The copy shares the same Font, brush and array instances, and its Font text is left
            // empty.
            return new TextStyle()
            {
                TextFont = this.TextFont,
                TextBrush = this.TextBrush,
                HolderBrush = this.HolderBrush,
                FillBackColor = this.FillBackColor,
                Colors = this.Colors,
                ColorsMap = this.ColorsMap
            };
        }
    }//class End
}
