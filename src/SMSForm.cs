using System;
using System.Windows.Forms;
using OpenQA.Selenium;

namespace UK_GIS
{
    //Ввод СМС-кода при входе в ГИС ЖКХ
    public class SMSForm : Form
    {
        public IWebDriver _webDriver;
        public int seconds = 300; //время на ввод кода
        public BusinessForm frm;
        public bool isOk = false;

        public SMSForm()
        {
            InitializeComponent();
        }

        private void SMSForm_Load(object sender, EventArgs e)
        {
            lbTime.Text = "Осталось секунд: " + seconds;
            timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            seconds--;
            lbTime.Text = "Осталось секунд: " + seconds;
            if (seconds <= 0)
            {
                timer1.Stop();
                isOk = false;
                Close();
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            string code = tbCode.Text.Trim();
            if (code == "") return;

            timer1.Stop();
            IWebElement codeInput = _webDriver.FindElement(By.ClassName("code-input"));
            codeInput.SendKeys(code);
            codeInput.SendKeys(OpenQA.Selenium.Keys.Enter);
            frm.logs.AppendToWorkLog("Введен СМС-код");
            isOk = true;
            Close();
        }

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
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.lbTime = new System.Windows.Forms.Label();
            this.tbCode = new System.Windows.Forms.TextBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(221, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Введите код из СМС, отправленного Госуслугами:";
            // 
            // lbTime
            // 
            this.lbTime.AutoSize = true;
            this.lbTime.Location = new System.Drawing.Point(12, 35);
            this.lbTime.Name = "lbTime";
            this.lbTime.Size = new System.Drawing.Size(100, 13);
            this.lbTime.TabIndex = 1;
            this.lbTime.Text = "Осталось секунд:";
            // 
            // tbCode
            // 
            this.tbCode.Location = new System.Drawing.Point(15, 58);
            this.tbCode.Name = "tbCode";
            this.tbCode.Size = new System.Drawing.Size(150, 20);
            this.tbCode.TabIndex = 2;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(180, 56);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // SMSForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(330, 95);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lbTime);
            this.Controls.Add(this.tbCode);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SMSForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Код подтверждения";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.SMSForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lbTime;
        private System.Windows.Forms.TextBox tbCode;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Timer timer1;
    }
}
