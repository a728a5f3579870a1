/*
 * ListView that double-buffers its painting and drops background-erase notifications, so frequent
 * updates do not flicker.
 */
using System.Windows.Forms;
namespace Talvevan
{
    public class ListViewNoFlicker : ListView
    {
        //You activate the double buffering here
        public ListViewNoFlicker()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint |
                                ControlStyles.OptimizedDoubleBuffer, true);

            // receive notify messages so they can be filtered below
            this.SetStyle(ControlStyles.EnableNotifyMessage, true);
        }

        /// <summary>
        /// Every other notify message passes through to the base handler unchanged.
        /// </summary>
        protected override void OnNotifyMessage(Message m)
        {
            //Filter out the WM_ERASEBKGND message
            if (m.Msg != 0x14)
            {
                base.OnNotifyMessage(m);
            }
        }
    }
}
