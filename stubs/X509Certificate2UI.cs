// Stand-in for System.Security's X509Certificate2UI, the Windows certificate picker, which Mono
// does not implement: a Windows Forms dialog with the title, the message, one line per certificate
// (subject, issuer, expiry), OK and Cancel. As a class of namespace FastActiveX, Utils.cs binds to it.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace FastActiveX
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            return SelectFromCollection(certificates, title, message, selectionFlag, IntPtr.Zero);
        }

        /// <summary>
        /// This stub ignores selectionFlag, so at most one certificate is ever returned, unlike the
        /// real X509Certificate2UI, which lets the user pick several when given
        /// X509SelectionFlag.MultiSelection.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            ListBox list = new ListBox { Dock = DockStyle.Fill };
            foreach (X509Certificate2 certificate in certificates)
                list.Items.Add(certificate.Subject + "  |  " + certificate.Issuer + "  |  " + certificate.NotAfter.ToShortDateString());
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Form form = new Form { Text = title, Width = 760, Height = 300, AcceptButton = ok, CancelButton = cancel, StartPosition = FormStartPosition.CenterScreen };
            form.Controls.Add(list);
            form.Controls.Add(new Label { Text = message, Dock = DockStyle.Top });
            form.Controls.Add(buttons);

            X509Certificate2Collection chosen = new X509Certificate2Collection();
            using (form)
            {
                if (form.ShowDialog(hwndParent == IntPtr.Zero ? null : Control.FromHandle(hwndParent)) == DialogResult.OK && list.SelectedIndex >= 0)
                    chosen.Add(certificates[list.SelectedIndex]);
            }
            return chosen;
        }
    }
}
