namespace AppNs
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.panel7 = new System.Windows.Forms.Panel();
            this.dtmxTest2Button = new System.Windows.Forms.Button();
            this.dtmxTestButton = new System.Windows.Forms.Button();
            this.sqlTestButton = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.copyTagCatalogButton = new System.Windows.Forms.Button();
            this.configureDbButton = new System.Windows.Forms.Button();
            this.createDbButton = new System.Windows.Forms.Button();
            this.editSettingsButton = new System.Windows.Forms.Button();
            this.panel7.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel7
            // 
            this.panel7.Controls.Add(this.dtmxTest2Button);
            this.panel7.Controls.Add(this.dtmxTestButton);
            this.panel7.Controls.Add(this.sqlTestButton);
            this.panel7.Controls.Add(this.label3);
            this.panel7.Controls.Add(this.label2);
            this.panel7.Controls.Add(this.label1);
            this.panel7.Controls.Add(this.copyTagCatalogButton);
            this.panel7.Controls.Add(this.configureDbButton);
            this.panel7.Controls.Add(this.createDbButton);
            this.panel7.Controls.Add(this.editSettingsButton);
            this.panel7.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel7.Location = new System.Drawing.Point(0, 0);
            this.panel7.Name = "panel7";
            this.panel7.Size = new System.Drawing.Size(431, 281);
            this.panel7.TabIndex = 13;
            // 
            // dtmxTest2Button
            // 
            this.dtmxTest2Button.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.dtmxTest2Button.Location = new System.Drawing.Point(42, 273);
            this.dtmxTest2Button.Margin = new System.Windows.Forms.Padding(4);
            this.dtmxTest2Button.Name = "dtmxTest2Button";
            this.dtmxTest2Button.Size = new System.Drawing.Size(357, 32);
            this.dtmxTest2Button.TabIndex = 17;
            this.dtmxTest2Button.Text = "Test: .dtmx -> SQL (temp table)";
            this.dtmxTest2Button.UseVisualStyleBackColor = true;
            this.dtmxTest2Button.Visible = false;
            this.dtmxTest2Button.Click += new System.EventHandler(this.dtmxTest2Button_Click);
            // 
            // dtmxTestButton
            // 
            this.dtmxTestButton.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.dtmxTestButton.Location = new System.Drawing.Point(42, 233);
            this.dtmxTestButton.Margin = new System.Windows.Forms.Padding(4);
            this.dtmxTestButton.Name = "dtmxTestButton";
            this.dtmxTestButton.Size = new System.Drawing.Size(357, 32);
            this.dtmxTestButton.TabIndex = 17;
            this.dtmxTestButton.Text = "Test: .dtmx -> log.txt";
            this.dtmxTestButton.UseVisualStyleBackColor = true;
            this.dtmxTestButton.Click += new System.EventHandler(this.dtmxTestButton_Click);
            // 
            // sqlTestButton
            // 
            this.sqlTestButton.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.sqlTestButton.Location = new System.Drawing.Point(42, 193);
            this.sqlTestButton.Margin = new System.Windows.Forms.Padding(4);
            this.sqlTestButton.Name = "sqlTestButton";
            this.sqlTestButton.Size = new System.Drawing.Size(357, 32);
            this.sqlTestButton.TabIndex = 17;
            this.sqlTestButton.Text = "SQL Test";
            this.sqlTestButton.UseVisualStyleBackColor = true;
            this.sqlTestButton.Click += new System.EventHandler(this.sqlTestButton_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 101);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(21, 17);
            this.label3.TabIndex = 16;
            this.label3.Text = "3)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 61);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(21, 17);
            this.label2.TabIndex = 15;
            this.label2.Text = "2)";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(21, 17);
            this.label1.TabIndex = 14;
            this.label1.Text = "1)";
            // 
            // copyTagCatalogButton
            // 
            this.copyTagCatalogButton.Font = new System.Drawing.Font("Verdana", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.copyTagCatalogButton.Location = new System.Drawing.Point(42, 133);
            this.copyTagCatalogButton.Margin = new System.Windows.Forms.Padding(4);
            this.copyTagCatalogButton.Name = "copyTagCatalogButton";
            this.copyTagCatalogButton.Size = new System.Drawing.Size(357, 52);
            this.copyTagCatalogButton.TabIndex = 13;
            this.copyTagCatalogButton.Text = "Портировать \r\nноменклатуру телепараметров в БД\r\n";
            this.copyTagCatalogButton.UseVisualStyleBackColor = true;
            this.copyTagCatalogButton.Click += new System.EventHandler(this.copyTagCatalogButton_Click);
            // 
            // configureDbButton
            // 
            this.configureDbButton.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.configureDbButton.Location = new System.Drawing.Point(42, 93);
            this.configureDbButton.Margin = new System.Windows.Forms.Padding(4);
            this.configureDbButton.Name = "configureDbButton";
            this.configureDbButton.Size = new System.Drawing.Size(357, 32);
            this.configureDbButton.TabIndex = 12;
            this.configureDbButton.Text = "Настройка агрегации (БД)";
            this.configureDbButton.UseVisualStyleBackColor = true;
            this.configureDbButton.Click += new System.EventHandler(this.configureDbButton_Click);
            // 
            // createDbButton
            // 
            this.createDbButton.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.createDbButton.Location = new System.Drawing.Point(42, 53);
            this.createDbButton.Margin = new System.Windows.Forms.Padding(4);
            this.createDbButton.Name = "createDbButton";
            this.createDbButton.Size = new System.Drawing.Size(357, 32);
            this.createDbButton.TabIndex = 11;
            this.createDbButton.Text = "Создать / Дополнить БД";
            this.createDbButton.UseVisualStyleBackColor = true;
            this.createDbButton.Click += new System.EventHandler(this.createDbButton_Click);
            // 
            // editSettingsButton
            // 
            this.editSettingsButton.Font = new System.Drawing.Font("Verdana", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.editSettingsButton.Location = new System.Drawing.Point(42, 13);
            this.editSettingsButton.Margin = new System.Windows.Forms.Padding(4);
            this.editSettingsButton.Name = "editSettingsButton";
            this.editSettingsButton.Size = new System.Drawing.Size(357, 32);
            this.editSettingsButton.TabIndex = 10;
            this.editSettingsButton.Text = "Настройки (_AF.XML)";
            this.editSettingsButton.UseVisualStyleBackColor = true;
            this.editSettingsButton.Click += new System.EventHandler(this.editSettingsButton_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(431, 281);
            this.Controls.Add(this.panel7);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TagsToSql Administration";
            this.panel7.ResumeLayout(false);
            this.panel7.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel panel7;
        private System.Windows.Forms.Button configureDbButton;
        private System.Windows.Forms.Button createDbButton;
        private System.Windows.Forms.Button editSettingsButton;
        private System.Windows.Forms.Button copyTagCatalogButton;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button sqlTestButton;
        private System.Windows.Forms.Button dtmxTestButton;
        private System.Windows.Forms.Button dtmxTest2Button;
    }
}
