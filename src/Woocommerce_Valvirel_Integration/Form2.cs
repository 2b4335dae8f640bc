/*
 * Lists every appSettings key and value in a grid, where the key column is read-only and no rows
 * can be added, and writes edited values back when Save is pressed. The constructor fills the grid
 * once from ConfigurationManager. btnSave_Click opens the executable's configuration and copies
 * each row's value onto the setting with the same key. It then saves only the modified sections
 * and refreshes appSettings, so later reads in this process see the new values.
 */
using System;
using System.Configuration;
using System.Windows.Forms;

namespace Woocommerce_Valvirel_Integration
{
    /// <summary>
    /// Settings window: the program's appSettings, one row a key, saved to the program's .config
    /// file.
    /// </summary>
    public class Form2 : Form
    {
        private readonly DataGridView gridSettings = new DataGridView();
        private readonly Button btnSave = new Button();

        public Form2()
        {
            Text = "Settings";
            ClientSize = new System.Drawing.Size(520, 300);
            gridSettings.Dock = DockStyle.Fill;
            gridSettings.AllowUserToAddRows = false;
            gridSettings.Columns.Add("Key", "Key");
            gridSettings.Columns.Add("Value", "Value");
            gridSettings.Columns[0].ReadOnly = true;
            gridSettings.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            btnSave.Text = "Save";
            btnSave.Dock = DockStyle.Bottom;
            btnSave.Click += btnSave_Click;
            Controls.Add(gridSettings);
            Controls.Add(btnSave);

            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                gridSettings.Rows.Add(key, ConfigurationManager.AppSettings[key]);
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (DataGridViewRow row in gridSettings.Rows)
            {
                // A cleared cell holds null, which Convert.ToString turns into an empty string
                // rather than removing the setting.
                config.AppSettings.Settings[(string)row.Cells[0].Value].Value = Convert.ToString(row.Cells[1].Value);
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
