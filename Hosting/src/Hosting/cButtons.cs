using System.Drawing;
using System.IO;

namespace Hosting
{
    /// <summary>
    /// One skinned button: its default, pressed and hovered images and its place.
    /// </summary>
    public class cButtons
    {
        public enum etEvent { Default, On, Over }

        private readonly string[] m_aFiles;
        private readonly Bitmap[] m_aBitmaps = new Bitmap[3];
        private Point m_ptWindow;

        public cButtons(string sDefault, string sOn, string sOver)
        {
            m_aFiles = new string[] { sDefault, sOn, sOver };
        }

        /// <summary>
        /// The image of an event, read once from the skin path below the launcher's folder.
        /// </summary>
        public Bitmap GetBitmap(etEvent e)
        {
            if (null == m_aBitmaps[(int)e])
            {
                m_aBitmaps[(int)e] = new Bitmap(Path.Combine(cGlobals.APPLICATION_DIRECTORY, cGlobals.LocalPath(m_aFiles[(int)e])));
            }
            return m_aBitmaps[(int)e];
        }

        /// <summary>
        /// The place the language file's GUI element gives; empty when it gives none.
        /// </summary>
        public Point LocationExternalXml { get; set; }

        /// <summary>
        /// The GUI element's place when given, else the window's own, which the window sets.
        /// </summary>
        public Point SuitableLocation
        {
            get { return LocationExternalXml.IsEmpty ? m_ptWindow : LocationExternalXml; }
            set { m_ptWindow = value; }
        }
    }
}
