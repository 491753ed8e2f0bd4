namespace GW_7433D_Utility
{
    partial class Form_PassWord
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

        private void InitializeComponent()
        {
            this.Lab_Password = new System.Windows.Forms.Label();
            this.Lab_Password_2 = new System.Windows.Forms.Label();
            this.Text_Password_2 = new System.Windows.Forms.TextBox();
            this.Text_Password = new System.Windows.Forms.TextBox();
            this.Lab_Password_describe = new System.Windows.Forms.Label();
            this.Btn_Login = new System.Windows.Forms.Button();
            this.Btn_Default = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.Lab_Password_1 = new System.Windows.Forms.Label();
            this.Text_Password_1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // Lab_Password
            // 
            this.Lab_Password.AutoSize = true;
            this.Lab_Password.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Lab_Password.Location = new System.Drawing.Point(38, 92);
            this.Lab_Password.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Lab_Password.Name = "Lab_Password";
            this.Lab_Password.Size = new System.Drawing.Size(80, 20);
            this.Lab_Password.TabIndex = 0;
            this.Lab_Password.Text = "Password";
            // 
            // Lab_Password_2
            // 
            this.Lab_Password_2.AutoSize = true;
            this.Lab_Password_2.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Lab_Password_2.Location = new System.Drawing.Point(38, 167);
            this.Lab_Password_2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Lab_Password_2.Name = "Lab_Password_2";
            this.Lab_Password_2.Size = new System.Drawing.Size(137, 20);
            this.Lab_Password_2.TabIndex = 0;
            this.Lab_Password_2.Text = "Password Repeat";
            // 
            // Text_Password_2
            // 
            this.Text_Password_2.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Text_Password_2.Location = new System.Drawing.Point(213, 164);
            this.Text_Password_2.MaxLength = 8;
            this.Text_Password_2.Name = "Text_Password_2";
            this.Text_Password_2.PasswordChar = '*';
            this.Text_Password_2.Size = new System.Drawing.Size(95, 29);
            this.Text_Password_2.TabIndex = 1;
            // 
            // Text_Password
            // 
            this.Text_Password.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Text_Password.Location = new System.Drawing.Point(213, 89);
            this.Text_Password.MaxLength = 8;
            this.Text_Password.Name = "Text_Password";
            this.Text_Password.PasswordChar = '*';
            this.Text_Password.Size = new System.Drawing.Size(95, 29);
            this.Text_Password.TabIndex = 1;
            // 
            // Lab_Password_describe
            // 
            this.Lab_Password_describe.AutoSize = true;
            this.Lab_Password_describe.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Lab_Password_describe.Location = new System.Drawing.Point(13, 9);
            this.Lab_Password_describe.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Lab_Password_describe.Name = "Lab_Password_describe";
            this.Lab_Password_describe.Size = new System.Drawing.Size(352, 40);
            this.Lab_Password_describe.TabIndex = 0;
            this.Lab_Password_describe.Text = "Please Input Password to Connect GW-7433D\r\nOr click \"Default\" to Restore Factory defaults";
            // 
            // Btn_Login
            // 
            this.Btn_Login.Location = new System.Drawing.Point(213, 214);
            this.Btn_Login.Name = "Btn_Login";
            this.Btn_Login.Size = new System.Drawing.Size(95, 39);
            this.Btn_Login.TabIndex = 2;
            this.Btn_Login.Text = "Login";
            this.Btn_Login.UseVisualStyleBackColor = true;
            this.Btn_Login.Click += new System.EventHandler(this.Btn_Login_Click);
            // 
            // Btn_Default
            // 
            this.Btn_Default.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Btn_Default.ForeColor = System.Drawing.Color.Red;
            this.Btn_Default.Location = new System.Drawing.Point(42, 214);
            this.Btn_Default.Name = "Btn_Default";
            this.Btn_Default.Size = new System.Drawing.Size(95, 39);
            this.Btn_Default.TabIndex = 2;
            this.Btn_Default.Text = "Default";
            this.Btn_Default.UseVisualStyleBackColor = true;
            this.Btn_Default.Click += new System.EventHandler(this.Btn_Default_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label1.Location = new System.Drawing.Point(211, 66);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(101, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "(Max 8 char)";
            // 
            // Lab_Password_1
            // 
            this.Lab_Password_1.AutoSize = true;
            this.Lab_Password_1.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Lab_Password_1.Location = new System.Drawing.Point(38, 129);
            this.Lab_Password_1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Lab_Password_1.Name = "Lab_Password_1";
            this.Lab_Password_1.Size = new System.Drawing.Size(118, 20);
            this.Lab_Password_1.TabIndex = 0;
            this.Lab_Password_1.Text = "New Password";
            // 
            // Text_Password_1
            // 
            this.Text_Password_1.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Text_Password_1.Location = new System.Drawing.Point(213, 126);
            this.Text_Password_1.MaxLength = 8;
            this.Text_Password_1.Name = "Text_Password_1";
            this.Text_Password_1.PasswordChar = '*';
            this.Text_Password_1.Size = new System.Drawing.Size(95, 29);
            this.Text_Password_1.TabIndex = 1;
            // 
            // Form_PassWord
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(374, 263);
            this.Controls.Add(this.Btn_Default);
            this.Controls.Add(this.Btn_Login);
            this.Controls.Add(this.Text_Password);
            this.Controls.Add(this.Text_Password_1);
            this.Controls.Add(this.Text_Password_2);
            this.Controls.Add(this.Lab_Password_1);
            this.Controls.Add(this.Lab_Password_2);
            this.Controls.Add(this.Lab_Password_describe);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Lab_Password);
            this.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "Form_PassWord";
            this.Text = "PassWord";
            this.Load += new System.EventHandler(this.Form_PassWord_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form_PassWord_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label Lab_Password;
        private System.Windows.Forms.Label Lab_Password_2;
        private System.Windows.Forms.TextBox Text_Password_2;
        private System.Windows.Forms.TextBox Text_Password;
        private System.Windows.Forms.Label Lab_Password_describe;
        private System.Windows.Forms.Button Btn_Login;
        private System.Windows.Forms.Button Btn_Default;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label Lab_Password_1;
        private System.Windows.Forms.TextBox Text_Password_1;
    }
}
