using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using OpenQA.Selenium;

namespace UK_GIS
{
    //Уведомление ГИС ЖКХ (аномалия при входе), требующее ввода от пользователя
    public class InputForm : Form
    {
        public IWebDriver _webDriver;
        public string MessageTxt = "";
        public BusinessForm frm;

        public InputForm()
        {
            InitializeComponent();
        }

        private void InputForm_Load(object sender, EventArgs e)
        {
            lbMessage.Text = Regex.Replace(MessageTxt ?? "", "<[^>]*>", "").Trim();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            //поле ввода рядом с текстом уведомления
            IWebElement input = _webDriver.FindElement(By.XPath("//*[contains(@class,'anomaly__plain-text')]/following::input[1]"));
            input.SendKeys(tbInput.Text.Trim());
            input.SendKeys(OpenQA.Selenium.Keys.Enter);
            frm.logs.AppendToWorkLog("Введен ответ на уведомление");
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
            this.lbMessage = new System.Windows.Forms.Label();
            this.tbInput = new System.Windows.Forms.TextBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbMessage
            // 
            this.lbMessage.Location = new System.Drawing.Point(12, 9);
            this.lbMessage.Name = "lbMessage";
            this.lbMessage.Size = new System.Drawing.Size(360, 60);
            this.lbMessage.TabIndex = 0;
            this.lbMessage.Text = "Уведомление";
            // 
            // tbInput
            // 
            this.tbInput.Location = new System.Drawing.Point(15, 78);
            this.tbInput.Name = "tbInput";
            this.tbInput.Size = new System.Drawing.Size(260, 20);
            this.tbInput.TabIndex = 1;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(292, 76);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // InputForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 115);
            this.Controls.Add(this.lbMessage);
            this.Controls.Add(this.tbInput);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InputForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Уведомление ГИС ЖКХ";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.InputForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lbMessage;
        private System.Windows.Forms.TextBox tbInput;
        private System.Windows.Forms.Button btnOk;
    }
}
