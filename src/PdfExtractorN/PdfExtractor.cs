/*
 * Walks the drawing objects of one PDF page through the Exn* entry points of PdfStructure.dll and
 * converts what they return into managed objects. OpenPage selects a page in the library,
 * GetObject advances to its next object, and the Get* methods read the current object's text,
 * path, colors, line attributes or rendered pixels. Native results arrive as pointers to
 * sequential structs, which the private P-prefixed classes mirror. The public methods copy them
 * into T-prefixed managed objects and walk nested arrays element by element. Page and object state
 * live in the library, so these reads report on whatever object it is currently at.
 */
using TalvoDor.PDFStructure;
using System;
using System.Runtime.InteropServices;

namespace TalvoDor.PdfExtractorN
{
	//--------------------------------
	/// <summary>
	/// 画像の色、コンテンツの色の色空間
	/// </summary>
	public enum EExnColorspace {
		/// <summary>
		/// The EXN_ and plain COLOR_ names share the values 0 to 3. Only the COLOR_ set adds 4 and
		/// 5 for tiling and shading patterns.
		/// </summary>
		EXN_COLOR_NONE = 0,
		EXN_COLOR_RGB  = 1,
		EXN_COLOR_CMYK = 2,
		EXN_COLOR_GRAY = 3,
		//------------------------
		COLOR_NONE		=0,		//EXN_COLOR_NONE
		COLOR_RGB		=1,		//EXN_COLOR_RGB
		COLOR_CMYK		=2,		//EXN_COLOR_CMYK
		COLOR_GRAY		=3,		//EXN_COLOR_GRAY
		COLOR_TILING	=4,		/* pattern (tiling pattern)		*/
		COLOR_SHADING	=5,		/* pattern (shading pattern)	*/
	}

	/// <summary>
	/// The constructor is internal, so code outside this assembly gets an instance through
	/// Structure.Extractor.
	/// </summary>
	public class PdfExtractor
	{
		//---------------------------
		[StructLayout(LayoutKind.Sequential)]
		class PExnPict
		{
			public int x;			// 位置。ページビットマップ内の位置。ページの左上が起点。
			public int y;
			public int width;
			public int height;
			public byte n;			// byte / pixel
			public byte alpha;		// アルファマット面有無。1=有り。
			public IntPtr samples;
		}

		//---------------------------
		[StructLayout(LayoutKind.Sequential)]
		class PExnFont
		{
			/// <summary>
			/// ByValTStr reads a fixed inline character array of SizeConst characters, using ANSI
			/// since no CharSet is given, and the string ends at the first NUL.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst =72)]
			public string baseName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string  familyName;
			public float size;
		}

		//---------------------------
		[StructLayout(LayoutKind.Sequential)]
		class PExnText
		{
			public TExnMatrix trm;		// テキスト行列。試験字面座標系からページ座標系への変換行列。
			public TExnRect bbox;		// テキストの四角形枠。ページ座標系。
			public TExnColor fill_color;
			public TExnColor stroke_color;
			public Byte draw_mode;
			public IntPtr font;
			public int length;
			public IntPtr chars;
		}

		//---------------------------
		[StructLayout(LayoutKind.Sequential)]
		class PExnPathCmd
		{
			public int op;				/* path command: TExnPathOperator	*/
			/// <summary>
			/// The six floats are stored inline, so one command takes 4 + 6 × 4 = 28 bytes.
			/// GetPathObject steps through the command table by that size.
			/// </summary>
			[MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 6)]
			public float[] param;		/* parameters of the path			*/
		}

		//---------------------------
		[StructLayout(LayoutKind.Sequential)]
		class PExnPath
		{
			public TExnMatrix trm;
			public TExnRect bbox;
			public TExnColor fill_color;
			public TExnColor stroke_color;
			public byte draw_mode;
			public byte even_odd;		/* 塗りパスのかけ方 */
			/// <summary>
			/// This is unsigned in the native layout. GetPathObject casts it to int for the managed
			/// path.
			/// </summary>
			public uint cmd_len;		/* パスに含まれるコマンドの数				*/
			public IntPtr cmd;
			/*  cmd は IntPtr として宣言してある。
				実際の参照時にはテーブルを参照して MarshalAs する。
			*/
		}

		//---------------------------
		[StructLayout(LayoutKind.Sequential)]
		class PExnLine
		{
			public float width;
			public float miterLimit;
			public int cap;
			public int join;
			public int dash_len; /* 0 implies solid dash.							*/
			/// <summary>
			/// This is an inline array of 32 floats; dash_len tells how many of them are in use.
			/// </summary>
			[MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 32)]
			public float[] dash_list;
			public float dash_phase;
		}

		/// <summary>
		/// Holds the header of the most recent path read by GetPathObject, and each call replaces
		/// it.
		/// </summary>
		PExnPath path = null;

		//	/*------------------------------------------------------------------------*/
		//	/*	ページを開く															*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern int ExnOpenPage(int pageNumber);

		/* ページを閉じる															*/
		[DllImport("PdfStructure.dll")]
		static extern void ExnClosePage();

		//	/*------------------------------------------------------------------------*/
		//	/* 描画データ有無のフラグ設定												*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern int ExnSetTextToImage(int flag);

		[DllImport("PdfStructure.dll")]
		static extern int ExnSetPathToImage(int flag);

		[DllImport("PdfStructure.dll")]
		static extern int ExnSetPathIgnore(int flag);

		[DllImport("PdfStructure.dll")]
		static extern int ExnSetClipIgnore(int flag);

		[DllImport("PdfStructure.dll")]
		static extern int ExnSetExtractIgnore(int flag);

		[DllImport("PdfStructure.dll")]
		static extern int ExnSetExtractNotice(int flag);



		//	/*------------------------------------------------------------------------*/
		//	/* 描画データ有無のフラグ取得												*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern int ExnGetTextToImage();

		[DllImport("PdfStructure.dll")]
		static extern int ExnGetPathToImage();

		//	/*------------------------------------------------------------------------*/
		//	/* 次のオブジェクトを読み出す												*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern int ExnGetObject();

		//	/*------------------------------------------------------------------------*/
		//	/* 描画データ内のページ行列を取り出す										*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern TExnMatrix ExnGetPageMatrix();

		//	/*------------------------------------------------------------------------*/
		//	/* 描画データ内のドロー命令を取り出す										*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern int ExnGetContentsDrawMode();

		//	/*------------------------------------------------------------------------*/
		//	/* 描画データ内の色構造体（ＰＤＦ Reference/２章のグラフィックパラメータ）	*/
		//	/* あてはまる色空間の要素に色データがある。									*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetGStateFillColorCsp();

		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetGStateStrokeColorCsp();

		//	/*------------------------------------------------------------------------*/
		//	/* 描画データ内の色構造体（ＰＤＦ Reference/２章のグラフィックパラメータ）	*/
		//	/* 現在の色属性（ユーザ空間とデバイス空間に対応付ける変換行列＝CTM、クリッ	*/
		//	/* プ、色、線描画属性）。										*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetGStateLineAttributeCsp();
		[DllImport("PdfStructure.dll")]
		static extern TExnMatrix ExnGetGStateCtm();

		//	/*------------------------------------------------------------------------*/
		//	/* オブジェクトのパスを取り出す												*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetTextObject();
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetTextPict();
		[DllImport("PdfStructure.dll")]
		static extern TExnMatrix ExnGetTextMatrix();
		[DllImport("PdfStructure.dll")]
		static extern TExnRect ExnGetTextRectangle();					/* テキスト図形の外接矩形	*/
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetTextFillColorC();
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetTextStrokeColorC();

		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetPathObject();
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetPathFillColorC();
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetPathStrokeColorC();
		[DllImport("PdfStructure.dll")]
		static extern int ExnGetPathPictPosition(out int x, out int y);
		[DllImport("PdfStructure.dll")]
		static extern int ExnGetPathPictSize(out int width, out int height);
		[DllImport("PdfStructure.dll")]
		static extern IntPtr ExnGetPathPict();

		[DllImport("PdfStructure.dll")]
		static extern string ExnGetFontBaseNameA();
		[DllImport("PdfStructure.dll")]
		static extern string ExnGetFontFamilyNameA();
		[DllImport("PdfStructure.dll")]
		static extern float ExnGetFontSize();

		//	/*------------------------------------------------------------------------*/
		//	/* 画像データをファイルへ出力する											*/
		//	/*------------------------------------------------------------------------*/
		[DllImport("PdfStructure.dll")]
		static extern int ExnSaveTextPixAsPng(string fileName);

		[DllImport("PdfStructure.dll")]
		static extern int ExnSavePathPixAsPng(string fileName);


		////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		internal PdfExtractor()
		{
		}

		/// <summary>
		/// When the instance is collected, the finalizer closes the page through the library.
		/// ClosePage does the same on demand.
		/// </summary>
		~PdfExtractor()
		{
			// 開いたページを自動的に閉じる。
			ExnClosePage();
		}
		/*------------------------------------------------------------------------*/
		/*	ページを開く															*/
		/*------------------------------------------------------------------------*/
		public int OpenPage(int pageNumber)
		{
			// Returns the native status as is, and nothing is thrown on failure.
			return ExnOpenPage(pageNumber);
		}

		/* ページを閉じる															*/
		public void ClosePage()
		{
			ExnClosePage();
		}

		/*------------------------------------------------------------------------*/
		/* 描画データ有無のフラグ設定												*/
		/*------------------------------------------------------------------------*/
		public int SetTextToImage(int flag)
		{
			return ExnSetTextToImage(flag);
		}

		/*------------------------------------------------------------------------*/
		/*					public int ExnSetPathToImage(int flag);				*/
		/*------------------------------------------------------------------------*/
		public int SetPathToImage(int flag)
		{
			return ExnSetPathToImage(flag);
		}

		/*------------------------------------------------------------------------*/
		/*					public int ExnSetPathIgnore(int flag);				*/
		/*------------------------------------------------------------------------*/
		public int SetPathIgnore(int flag)
		{
			return ExnSetPathIgnore(flag);
		}

		/*------------------------------------------------------------------------*/
		/* 次のオブジェクトを読み出す												*/
		/*------------------------------------------------------------------------*/
		public EExnObject GetObject()
		{
			// The native int is cast without a range check, so an unknown number becomes an
			// undefined EExnObject value.
			return (EExnObject)ExnGetObject();
		}

		/*------------------------------------------------------------------------*/
		/*					public int ExnSetClipIgnore(int flag);			*/
		/*------------------------------------------------------------------------*/
		public int SetClipIgnore(int flag)
		{
			return ExnSetClipIgnore(flag);
		}

		/*------------------------------------------------------------------------*/
		/* コンテンツオブジェクトへの抽出命令を追加／削除／（文字コード毎の）		*/
		/*------------------------------------------------------------------------*/
		public EExnExtractObject IgnoreExtract
		{
			set 
			{
				// A setter cannot return, so the native status is dropped and the value is passed
				// as its integer.
				ExnSetExtractIgnore((int)value);
			}
		}
		/*------------------------------------------------------------------------*/
		/*						public int ExnSetExtractNotice(int flag);		*/
		/*------------------------------------------------------------------------*/
		public EExnExtractObject NoticeExtract
		{
			set
			{
				ExnSetExtractNotice((int)value);
			}
        }

		/*------------------------------------------------------------------------*/
		/* 描画データ内の色構造体（ＰＤＦ Reference/２章のグラフィックパラメータ）	*/
		/* あてはまる色空間の要素に色データがある。									*/
		/*------------------------------------------------------------------------*/
		public TExnColor GetGStateFillColor()
		{
			// PtrToStructure copies the native color into a new managed value, so it does not
			// change when the library moves to another object.
			return (TExnColor)Marshal.PtrToStructure(ExnGetGStateFillColorCsp(), typeof(TExnColor));

		}
		public TExnColor GetGStateStrokeColor()
		{
			return (TExnColor)Marshal.PtrToStructure(ExnGetGStateStrokeColorCsp(), typeof(TExnColor));
		}

		/*------------------------------------------------------------------------*/
		/* 描画データ内の線描画指定（ＰＤＦ Reference/２章のグラフィックパラメータ）	*/
		/*------------------------------------------------------------------------*/
		public TExnLine GetGStateLineAttribute()
		{
			return (TExnLine)Marshal.PtrToStructure(ExnGetGStateLineAttributeCsp(), typeof(TExnLine));
		}

		/*------------------------------------------------------------------------*/
		/* 描画データ内のドロー命令を取り出す										*/
		/*------------------------------------------------------------------------*/
		public EExnDrawMode GetContentsDrawMode()
		{
			return (EExnDrawMode)ExnGetContentsDrawMode();
		}

		/*------------------------------------------------------------------------*/
		/*					- (id)getTextObject:err;							*/
		/*------------------------------------------------------------------------*/
		public TExnText GetTextObject()
		{
			IntPtr ptr;

			ptr = ExnGetTextObject();

			// A null pointer means there is no text for the current object and is reported as
			// null, not an exception.
			if (ptr == IntPtr.Zero)
			{
				return null;
			}

			//--

			var srcText = (PExnText)Marshal.PtrToStructure(ptr, typeof(PExnText));

			var text = new TExnText();

			// trm, bbox, fill_color, stroke_color, draw_mode はメモリ内容がそのまま使える。
			text.trm = srcText.trm;
			text.bbox = srcText.bbox;
			text.fill_color = srcText.fill_color;
			text.stroke_color = srcText.stroke_color;
			text.draw_mode = (EExnDrawMode)srcText.draw_mode;

			// length もそのまま使える。
			text.length = srcText.length;

			//--
			// font はポインタになっているので、戻り値の型として文字列が使える形式に変える。
			text.font = new TExnFont();
			// If the font pointer is null, text.font stays an empty TExnFont with default fields,
			// never null.
			if(srcText.font != IntPtr.Zero)
			{
				var font = (PExnFont)Marshal.PtrToStructure(srcText.font, typeof(PExnFont));
				text.font.baseName = font.baseName;
				text.font.familyName = font.familyName;
				text.font.size = font.size;
			}

			//--
			// 文字列。
			// chars はポインタになっているので、配列へのポインタとして参照して、TExnCharの配列に変える。
			text.chars = new TExnChar[srcText.length];
			// The characters form a contiguous native array, which is read one element at a time
			// while the pointer advances by Marshal.SizeOf(TExnChar). With length 3 and element
			// size s, it reads at chars, chars+s and chars+2s. A length of 0 gives an empty array
			// and no read.
			for (var i=0; i < srcText.length; i++)
			{
				text.chars[i] = (TExnChar)Marshal.PtrToStructure(srcText.chars, typeof(TExnChar));
				// This changes only the marshalled copy's pointer and leaves native memory
				// untouched.
				srcText.chars = srcText.chars + Marshal.SizeOf(typeof(TExnChar));
			}

			return text;
		}

		/*------------------------------------------------------------------------*/
		/*					public TExnColor getTextFillColor()					*/
		/*------------------------------------------------------------------------*/
		public TExnColor GetTextFillColor()
		{
			return (TExnColor)Marshal.PtrToStructure(ExnGetTextFillColorC(), typeof(TExnColor));
		}

		/*------------------------------------------------------------------------*/
		/*					public TExnColor getTextStrokeColor()				*/
		/*------------------------------------------------------------------------*/
		public TExnColor GetTextStrokeColor()
		{
			return (TExnColor)Marshal.PtrToStructure(ExnGetTextStrokeColorC(), typeof(TExnColor));
		}

		/*------------------------------------------------------------------------*/
		/*					- (id)getTextPict:err;								*/
		/*------------------------------------------------------------------------*/
		public TExnPict GetTextPict()
		{
			IntPtr ptr;

			ptr = ExnGetTextPict();

			if (ptr == IntPtr.Zero)
			{
				return null;
			}

			//--

			var srcPict = (PExnPict)Marshal.PtrToStructure(ptr, typeof(PExnPict));

			var pict = new TExnPict();

			pict.x = srcPict.x;
			pict.y = srcPict.y;
			pict.width = srcPict.width;
			pict.height = srcPict.height;
			pict.n = srcPict.n;
			// The byte count is width × height × bytes per pixel. For example, 100 × 50 with n = 3
			// gives 15000 bytes.
			pict.samples = new byte[srcPict.width * srcPict.height * srcPict.n];
			// Marshal.Copy copies the pixels out of native memory, so pict does not depend on
			// later native calls.
			Marshal.Copy(srcPict.samples, pict.samples, 0, srcPict.width * srcPict.height * srcPict.n);

			return pict;
		}

		/*------------------------------------------------------------------------*/
		/*					public TExnRect getTextRectangle();					*/
		/*------------------------------------------------------------------------*/
		public TExnRect GetTextRectangle()
		{
			return ExnGetTextRectangle();
		}

		/*------------------------------------------------------------------------*/
		/* オブジェクトのパスを取り出す　											*/
		/*------------------------------------------------------------------------*/
		public TExnPath GetPathObject()
		{
			IntPtr ptr;

			ptr = ExnGetPathObject();

			if (ptr == IntPtr.Zero)
			{
				return null;
			}

			//--
			path = (PExnPath)Marshal.PtrToStructure(ptr, typeof(PExnPath));

			var p = new TExnPath();

			p.trm = path.trm;
			p.bbox = path.bbox;
			p.fill_color = path.fill_color;
			p.stroke_color = path.stroke_color;
			// The unsigned native count is cast to int for the managed path.
			p.cmd_len = (int)path.cmd_len;
			p.draw_mode = (EExnDrawMode)path.draw_mode;
			// Any nonzero byte counts as true.
			p.even_odd = (path.even_odd != 0);
			// With zero commands, p.cmd is never assigned and keeps its default.
			if(path.cmd_len > 0)
			{
				p.cmd = new TExnPathCmd[path.cmd_len];
				IntPtr cp = path.cmd;

				// The header is returned with no commands, so the bbox and colors survive even
				// though the command table cannot be read.
				if (cp == IntPtr.Zero)
				{
					//アイスクリーム屋さん.pdfの"image11"の面 で パスが baseline = data err: 
					// 図形が失われるのを避けるために、パスを取り扱えるようにした。
					p.cmd_len = 0;
					p.cmd = null;
					return p;
				}
				for (var i=0; i< path.cmd_len; i++)
				{
					// Each command is marshalled on its own; op is cast without a check, and the
					// param array built by the marshaller is reused directly.
					var srcCmd = (PExnPathCmd)Marshal.PtrToStructure(cp, typeof(PExnPathCmd));
					p.cmd[i] = new TExnPathCmd();
					p.cmd[i].op = (EExnPathOperator)srcCmd.op;
					p.cmd[i].param = srcCmd.param;
					// This advances by Marshal.SizeOf of one command, 28 bytes, to reach the next
					// entry.
					cp += Marshal.SizeOf(srcCmd);
				}
			}

			return p;
		}

		/*------------------------------------------------------------------------*/
		/*					public TExnColor getPathFillColor()					*/
		/*------------------------------------------------------------------------*/
		public TExnColor GetPathFillColor()
		{
			return (TExnColor)Marshal.PtrToStructure(ExnGetPathFillColorC(), typeof(TExnColor));
		}

		/*------------------------------------------------------------------------*/
		/*					- (id)getPathPict:err;								*/
		/*------------------------------------------------------------------------*/
		public TExnPict GetPathPict()
		{
			IntPtr ptr;

			// This works the same way as GetTextPict, but reads the pixels of the current path
			// object instead.
			ptr = ExnGetPathPict();

			if (ptr == IntPtr.Zero)
			{
				return null;
			}

			//--

			var srcPict = (PExnPict)Marshal.PtrToStructure(ptr, typeof(PExnPict));

			var pict = new TExnPict();

			pict.x = srcPict.x;
			pict.y = srcPict.y;
			pict.width = srcPict.width;
			pict.height = srcPict.height;
			pict.n = srcPict.n;
			// Same size rule as GetTextPict: width × height × n bytes, copied out of native
			// memory.
			pict.samples = new byte[srcPict.width * srcPict.height * srcPict.n];
			Marshal.Copy(srcPict.samples, pict.samples, 0, srcPict.width * srcPict.height * srcPict.n);

			return pict;
		}

	}
}
