/*
 * Draws a two-layer progress bar: Set stores a fill bitmap, sizes the control to it and shows a
 * background bitmap, and each Value assignment redraws the fill clipped to Value/Maximum of the
 * width.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;


namespace Hosting
{
	/// <summary>
	/// cProgressBar の概要の説明です。
	/// </summary>
	public class cProgressBar: System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.PictureBox picProgress;
		/// <summary> 
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		private long m_nValue = 0;                          //< 現在の進捗度ステータス.
		private long m_nMaximum = 0;                        //< プログレスバーの全体サイズ.
		private Bitmap	m_bmpBar = null;

		public long Maximum
		{ 
			get
			{
				return m_nMaximum;
			}
			set
			{
				// Changing Maximum does not repaint; the new scale shows at the next Value
				// assignment.
				m_nMaximum = value;
			}
		}

		public long Value
		{ 
			get
			{
				return m_nValue;
			}
			set
			{
				m_nValue = value;
				RePaint();
			}
		}

        public void Set(Bitmap sb, Bitmap sk)
		{
			m_bmpBar = sk;
			Width = m_bmpBar.Width;
			Height= m_bmpBar.Height;
			// The background is copied unscaled into a bitmap of the fill's size, so a larger
			// background is cropped.
			Bitmap bmpEmpty = new Bitmap(Width, Height);
			Graphics	gr= Graphics.FromImage(bmpEmpty);
			gr.DrawImageUnscaled(sb, 0, 0);
			picProgress.BackgroundImage = bmpEmpty;

            gr.Dispose();
		}

		private void RePaint()
		{
			if( m_bmpBar == null )
			{
				return;
			}
			// With Maximum 0 or less nothing is drawn, which also keeps the division below from
			// running on zero.
			if( 0 < m_nMaximum )
			{
				Bitmap bmpProgress = new Bitmap(Width, Height);
				Graphics	gr= Graphics.FromImage(bmpProgress);
				// Width*Value is computed in long before dividing: Width 400, Value 25 and Maximum
				// 100 give 100 pixels of fill.
				gr.DrawImageUnscaledAndClipped(m_bmpBar, new Rectangle(0,0, (int)(Width*m_nValue/m_nMaximum), Height));
				Image imgOld = picProgress.Image;
				picProgress.Image = bmpProgress;
				if (imgOld != null)
				{
					// The replaced image is disposed only after the picture box holds the new one.
					imgOld.Dispose();
				}

                gr.Dispose();
			}
		}

		public cProgressBar()
		{
			// この呼び出しは、Windows.Forms フォーム デザイナで必要です。
			InitializeComponent();
		}

		/// <summary> 
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary> 
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード モジュールで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.picProgress = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.picProgress)).BeginInit();
            this.SuspendLayout();
            // 
            // picProgress
            // 
            this.picProgress.BackColor = System.Drawing.Color.Transparent;
            this.picProgress.Location = new System.Drawing.Point(0, 0);
            this.picProgress.Name = "picProgress";
            this.picProgress.Size = new System.Drawing.Size(397, 40);
            this.picProgress.TabIndex = 1;
            this.picProgress.TabStop = false;
            // 
            // cProgressBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.picProgress);
            this.Name = "cProgressBar";
            this.Size = new System.Drawing.Size(403, 45);
            this.SizeChanged += new System.EventHandler(this.cProgressBar_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.picProgress)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

		private void cProgressBar_SizeChanged(object sender, EventArgs e)
		{
			picProgress.Width = Width;
			picProgress.Height= Height;
		}
	}
}
