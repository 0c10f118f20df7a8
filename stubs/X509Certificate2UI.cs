// Stand-in for the Windows certificate selection dialog (X509Certificate2UI of System.Security),
// which Mono leaves unimplemented. Compiled in only off Windows: a plain Windows Forms dialog that
// lists the given certificates for the user to pick from.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection,
        MultiSelection
    }

    public static class X509Certificate2UI
    {
        /// <summary>Shows the certificates in a modal dialog and returns the ones the user chose;
        /// Cancel, closing the window or OK with nothing chosen returns an empty collection.</summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates,
                                                                      string title, string message,
                                                                      X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            using (Form form = new Form())
            {
                ListView list = new ListView();
                list.View = View.Details;
                list.FullRowSelect = true;
                list.HideSelection = false;
                list.MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection;
                list.Dock = DockStyle.Fill;
                list.Columns.Add("Кому выдан", 200);
                list.Columns.Add("Кем выдан", 200);
                list.Columns.Add("Действителен до", 120);
                foreach (X509Certificate2 certificate in certificates)
                {
                    ListViewItem item = new ListViewItem(new string[] {
                        certificate.GetNameInfo(X509NameType.SimpleName, false),
                        certificate.GetNameInfo(X509NameType.SimpleName, true),
                        certificate.NotAfter.ToShortDateString() });
                    item.Tag = certificate;
                    list.Items.Add(item);
                }

                Label label = new Label();
                label.Text = message;
                label.Dock = DockStyle.Top;
                label.Padding = new Padding(4);
                label.Height = 30;

                Button ok = new Button();
                ok.Text = "ОК";
                ok.DialogResult = DialogResult.OK;
                Button cancel = new Button();
                cancel.Text = "Отмена";
                cancel.DialogResult = DialogResult.Cancel;
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 36;
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);

                // Docked controls are laid out from the last added, so the list fills what is left.
                form.Controls.Add(list);
                form.Controls.Add(label);
                form.Controls.Add(buttons);
                form.Text = title;
                form.Width = 560;
                form.Height = 320;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog() == DialogResult.OK)
                {
                    foreach (ListViewItem item in list.SelectedItems)
                    {
                        selected.Add((X509Certificate2)item.Tag);
                    }
                }
            }
            return selected;
        }
    }
}
