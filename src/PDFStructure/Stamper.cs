namespace TalvoDor.PDFStructure {
    using System;
    using System.Text;
    using System.Runtime.InteropServices;
			
	public class Stamper : Structure, IDisposable
	{
        /// <summary>
        /// The field order, types and sizes must match the record the native library passes to the
        /// verbose callback. Fields are read in declaration order with the default sequential
        /// layout, so reordering or retyping any of them shifts every field after it.
        /// </summary>
        private struct StampInfo_internal {
            public int page_num;
            public int page_rotate;
            public float page_x;
            public float page_y;
            public float page_w;
            public float page_h;
            public int stamp_layer;
            /// <summary>
            /// The name is a fixed inline buffer of 128 characters, not a pointer, so the record
            /// keeps a constant size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String stamp_name;
            public float stamp_x;
            public float stamp_y;
            public float stamp_w;
            public float stamp_h;
        };

        /// <summary>
        /// Called once for each stamp placed while verbose mode is on. The default does nothing;
        /// subclasses override it to receive the stamp information.
        /// </summary>
        protected virtual void VerboseCallback(StampInfo si)
		{
        }

        /// <summary>
        /// Copies the native record into a managed StampInfo before calling the overridable
        /// callback, so overrides get plain values and never handle the pointer.
        /// </summary>
        private void verbose_callback_internal(IntPtr ptr)
        {
            StampInfo_internal native = (StampInfo_internal)Marshal.PtrToStructure(ptr, typeof(StampInfo_internal));
            StampInfo info = new StampInfo();
            info.page_num = native.page_num;
            info.page_rotate = native.page_rotate;
            info.page = new StampBoundary(native.page_x, native.page_y, native.page_w, native.page_h);
            info.stamp_name = native.stamp_name;
            // The native layer value is offset by 13 from StampLayer, so a native 13 becomes
            // StampLayer value 0 and 15 becomes 2. The offset must match the native numbering or
            // layers will be misreported.
            info.stamp_layer = (StampLayer)(native.stamp_layer - 13);
            info.stamp = new StampBoundary(native.stamp_x, native.stamp_y, native.stamp_w, native.stamp_h);
            VerboseCallback(info);
        }

        /// <summary>
        /// スタンプ追加における verbose 通知機能を有効にします。
		/// 関係する処理の前に本関数を呼ぶことで、追加したスタンプの情報を通知させることができます。
		/// </summary>
		/// <returns>エラーコード</returns>
		public int EnableVerbose()
		{
            // Each call wraps the handler in a new delegate instance.
            return MlpSetPicture( 501, new verboseCallback(verbose_callback_internal));
        }
		
		/// <summary>
        /// スタンプ追加における verbose 通知機能を無効にします。
		/// </summary>
		/// <returns>エラーコード</returns>
		public int DisableVerbose()
		{
            return MlpSetPicture(502);
        }

        /// <summary>
        /// スタンプ追加における verbose 通知を有効・無効にします。
        /// </summary>
        public bool Verbose
        {
            // This does the same as EnableVerbose and DisableVerbose, but the native error code is
            // discarded.
            set
            {
                if (value != false)
                {
                    MlpSetPicture(501, new verboseCallback(verbose_callback_internal));
                }
                else
                {
                    MlpSetPicture(502);
                }
            }
        }

		public Stamper()
		{
			// The first call fails with an exception when the native DLL cannot be loaded. The DLL
			// directory is then added and the call is retried once. A second failure becomes
			// DllNotFoundException.
			try
			{
				int ret = MlpInitializeA("");
			}
			catch(Exception)
			{
				AddUnmanagedDllDir();
				try
				{
					int ret = MlpInitializeA("");
				}
				catch(Exception)
				{
					throw new DllNotFoundException("ネイティブDLLをロードできません");
				}
			}
			_disposed = false;
		}
		
		public Stamper(string license)
		{
			try
			{
				int ret = MlpInitializeA(license);
			}
			catch(Exception)
			{
                AddUnmanagedDllDir();
				int ret = 0;
				try
				{
					ret = MlpInitializeA(license);
				}
				catch(Exception)
				{
					throw new DllNotFoundException("ネイティブDLLをロードできません");
				}

				if(ret < 0)
					throw new Exception("ライセンスが不正です");
			}
			_disposed = false;
		}
		
		/// <summary>
		/// Exceptions from uninitializing are swallowed, because an unhandled exception thrown on
		/// the finalizer thread ends the process.
		/// </summary>
		~Stamper()
		{
			try
			{
				MlpUninitialize();
			}
			catch(Exception)
			{}
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public int Initialize(string license) {
			return MlpInitializeA(license);
		}
		
		public int AddLicense(string license) {
			return MlpAddLicenseA(license);
		}

		public void ShowLicenseInfo() {
			MlpShowLicenseInfo();
		}

		public string GetLicenseInfo() {
			// The capacity of 200 characters is also the size passed to the native call. Any
			// nonzero result gives an empty string instead of partial text.
			StringBuilder sb = new StringBuilder(200);
			if(MlpLicenseInfoStrA(sb, 200) != 0) {
				return "";
			} else {
				return sb.ToString();
			}
		}

		public int GetLicenseError() {
			return MlpGetLicenseError();
		}

		public void Uninitialize() {
			MlpUninitialize();
		}
		
		public int LoadInitFile(string initFileName) {
			return MlpLoadInitFileW(initFileName);
		}
		
		public int LoadInitData(string xmlData, int dataLen) {
			return MlpLoadInitDataW(xmlData, dataLen);
		}

		public int LoadInitData(string xmlData) {
			// The length passed is one more than the character count, so it covers the terminator.
			// For "<a/>" that is 5. A null string throws NullReferenceException here.
			return MlpLoadInitDataW(xmlData, xmlData.Length + 1);
		}
		
		public int OpenDoc(string fileName, string password) {
			return MlpOpenDocW(fileName, password);
		}

		public int OpenDoc(string fileName, string ownerPassword, string userPassword) {
			return MlpOpenDoc0W(fileName, ownerPassword, userPassword);
		}
		
		public int OpenNewDoc(int width, int height, int rotate)
		{
			// new IntPtr() is IntPtr.Zero, so the native call receives a null pointer for its last
			// argument.
			return MlpOpenNewDoc(width, height, rotate, new IntPtr());
		}

		public int OpenMemDoc(byte[] data, uint len, string password)
		{
			return MlpOpenMemDocA(data, len, password);
		}

		public int OpenMemDoc(byte[] data, uint len, string ownerPassword, string userPassword)
		{
			return MlpOpenMemDoc0A(data, len, ownerPassword, userPassword);
		}
		
		public void CloseDoc()
		{
			MlpCloseDoc();
		}
		
		public int PageCount()
		{
			return MlpPageCount();
		}

		public int UseCMS()
		{
			return MlpUseCMS();
		}
		
		public int UnuseCMS()
		{
			return MlpUnuseCMS();
		}
		
		public int SetRGBProfile(string fileName) {
			return MlpSetRGBProfileW(fileName);
		}
		
		public int SetCMYKProfile(string fileName) {
			return MlpSetCMYKProfileW(fileName);
		}
		
		public int SetGrayProfile(string fileName) {
			return MlpSetGrayProfileW(fileName);
		}
		
		public int CreatePict(int pageNumber, string outputFilePath) {
			return MlpCreatePictW(pageNumber, outputFilePath);
		}
		
		/// <summary>
		/// The enum value is passed to the native library as a plain integer option number.
		/// </summary>
		public int GetDocumentInfo(DocumentOpt opt, out int flag) {
			return MlpGetDocumentInfo((int)opt, out flag);
		}

		public int GetDocumentInfo(DocumentOpt opt, out string d) {
			int length;

			// The first call selects the item, the next returns the needed length, and the last
			// fills a buffer of that size. If the length is below 1, the result is an empty string
			// together with the code of the select call when it failed, else of the length call.
			int ret = MlpGetDocumentInfo((int)opt, out length);
			if (ret == 0) ret = MlpGetDocumentInfo(1217, out length);
			if(length < 1) {
				d = "";
				return ret;
			}
				
			StringBuilder sb = new StringBuilder(length);
			ret = MlpGetDocumentInfo(1218, sb);
			// When the fetch fails, the result is an empty string and the native code is passed
			// through. Only complete success returns 0.
			if(ret != 0) {
				d = "";
				return ret;
			}

			d = sb.ToString();
			return 0;
		}
		
		/// <summary>
		/// The enum value is passed to the native library as a plain integer option number.
		/// </summary>
		public int GetLibraryInfo(LibraryOpt opt, out int data) {
			return MlpGetLibraryInfo((int)opt, out data);
		}

		/// <summary>
		/// PDF の画像化において、ピクセル値を取得します。
		/// </summary>
		/// <param name="pageNum">ページ番号。 1ベース。</param>
		/// <param name="x">ピクセル数の水平成分。</param>
		/// <param name="y">ピクセル数の垂直成分。</param>
		/// <returns>エラーコード</returns>
		public int GetPicturePixel(int pageNum, out int x, out int y) {
			return MlpGetPicturePixel(pageNum, out x, out y);
		}

		/// <summary>
		/// PDF の画像化において、ピクセル数の水平成分を取得します。
		/// </summary>
		/// <param name="pageNum">ページ番号。 1ベース。</param>
		/// <returns>ピクセル数の水平成分。エラーの場合は負の値。</returns>
		public int GetPicturePixelX(int pageNum) {
			return MlpGetPicturePixelX(pageNum);
		}

		/// <summary>
		/// PDF の画像化において、ピクセル数の垂直成分を取得します。
		/// </summary>
		/// <param name="pageNum">ページ番号。 1ベース。</param>
		/// <returns>ピクセル数の垂直数。エラーの場合は負の値。</returns>
		public int GetPicturePixelY(int pageNum) {
			return MlpGetPicturePixelY(pageNum);
		}
		
		/// <summary>
		/// PDF の画像化方法を指定します。
		/// それぞれの PictureOpt ごとの意味を確認するには、
		/// ドキュメントと libmlpdfctrl.h を参照して下さい。
		/// 主に PictureOpt.RESOLUTION を指定して dpi を変更するのに使います。
		/// </summary>
		/// <param name="opt">変更するオプション</param>
		/// <returns>エラーコード</returns>
		public int SetPicture(PictureOpt opt) {
			return MlpSetPicture((int)opt);
		}
        
		/// <summary>
		/// PDF の画像化方法を指定します。
		/// それぞれの PictureOpt ごとの意味を確認するには、
		/// ドキュメントと libmlpdfctrl.h を参照して下さい。
		/// 主に PictureOpt.RESOLUTION を指定して dpi を変更するのに使います。
		/// </summary>
		/// <param name="opt">変更するオプション</param>
		/// <param name="val">値</param>
		/// <returns>エラーコード</returns>
		public int SetPicture(PictureOpt opt, int val) {
			return MlpSetPicture((int)opt, val);
		}

		/// <summary>
		/// PDF の画像化方法をオプション番号で指定します。
		/// </summary>
		/// <param name="opt">変更するオプションの番号</param>
		/// <param name="val">値</param>
		/// <returns>エラーコード</returns>
		public int SetPicture(int opt, int val) {
			return MlpSetPicture(opt, val);
		}
        
		/// <summary>
		/// マルチスレッドでの実行を行うか
		/// </summary>
        public bool ThreadSplitPage
        {
            get
            {
                int value;
                GetLibraryInfo(LibraryOpt.THREAD_SPLIT_PAGE, out value);
                // Any nonzero native value reads as true.
                if (0 == value) return false;
                else return true;
            }
            set
            {
                // The bool overload of SetPicture sends 1 or 0.
                SetPicture(PictureOpt.THREAD_SPLIT_PAGE, value);
            }
        }

		/// <summary>
		/// ページ分割による PDF の画像化において、同時に処理するページ数
		/// </summary>
        public int ThreadSplitPageCount
        {
            get
            {
                int value;
                GetLibraryInfo(LibraryOpt.THREAD_SPLIT_PAGE_COUNT, out value);
                return value;
            }
            set
            {
                SetPicture(PictureOpt.THREAD_SPLIT_PAGE_COUNT, value);
            }
        }

		/// <summary>
		/// 各ページごとのスレッド分割による PDF の画像化を行うか
		/// </summary>
        public bool ThreadEachPage
        {
            get
            {
                int value;
                GetLibraryInfo(LibraryOpt.THREAD_EACH_PAGE, out value);
                // Any nonzero native value reads as true.
                if (0 == value) return false;
                else return true;
            }
            set
            {
                // The bool overload of SetPicture sends 1 or 0.
                SetPicture(PictureOpt.THREAD_EACH_PAGE, value);
            }
        }

		/// <summary>
		/// 各ページごとのスレッド分割 による PDF の画像化１ページで使用するスレッド数
		/// </summary>
        public int ThreadEachPageCount
        {
            get
            {
                int value;
                GetLibraryInfo(LibraryOpt.THREAD_EACH_PAGE_COUNT, out value);
                return value;
            }
            set
            {
                SetPicture(PictureOpt.THREAD_EACH_PAGE_COUNT, value);
            }
        }

        /// <summary>
        /// PDF の画像化を行うコアの論理プロセッサ数を返します。
		/// スレッド数を設定するのに使用します。
		/// -1 ならエラーまたは未対応を意味します。
        /// </summary>
        public int LogicalCPUCount {
           get
            {
                int value;
                GetLibraryInfo(LibraryOpt.LOGICAL_CPU_COUNT, out value);
                return value;
            }
        }
        
        /// <summary>
        /// PictureOpt.XY_PIXEL_SIZE_MEM により水平・垂直のピクセル数を同時に設定します。
        /// </summary>
        /// <param name="opt">オプション（PictureOpt.XY_PIXEL_SIZE_MEM を指定）</param>
        /// <param name="val1">値１</param>
        /// <param name="val2">値２</param>
        /// <returns>エラーコード</returns>
        public int SetPicture(PictureOpt opt, int val1, int val2)
        {
            // Only XY_PIXEL_SIZE_MEM accepts two values. Any other option returns -24 without
            // reaching the native library.
            switch (opt)
            {
                case PictureOpt.XY_PIXEL_SIZE_MEM:
                    return MlpSetPicture((int)opt, val1, val2);
                default:
                    return (int)error.MLP_INVALID_CMD;
            }
        }

		/// <summary>
		/// PDF の画像化方法を指定します。
		/// それぞれの PictureOpt ごとの意味を確認するには、
		/// ドキュメントと libmlpdfctrl.h を参照して下さい。
		/// 主に PictureOpt.RESOLUTION を指定して dpi を変更するのに使います。
		/// </summary>
		/// <param name="opt">変更するオプション</param>
		/// <param name="val">値</param>
		/// <returns>エラーコード</returns>
		public int SetPicture(PictureOpt opt, float val) {
			// The value is widened to double so it goes through the same native entry point as the
			// double overload.
			return MlpSetPicture((int)opt, (double)val);
		}

		/// <summary>
		/// PDF の画像化方法を指定します。
		/// それぞれの PictureOpt ごとの意味を確認するには、
		/// ドキュメントと libmlpdfctrl.h を参照して下さい。
		/// 主に PictureOpt.RESOLUTION を指定して dpi を変更するのに使います。
		/// </summary>
		/// <param name="opt">変更するオプション</param>
		/// <param name="val">値</param>
		/// <returns>エラーコード</returns>
		public int SetPicture(PictureOpt opt, double val) {
			return MlpSetPicture((int)opt, val);
		}

		/// <summary>
		/// PDF の画像化方法を指定します。
		/// それぞれの PictureOpt ごとの意味を確認するには、
		/// ドキュメントと libmlpdfctrl.h を参照して下さい。
		/// 主に PictureOpt.RESOLUTION を指定して dpi を変更するのに使います。
		/// </summary>
		/// <param name="opt">変更するオプション</param>
		/// <param name="b">オンかオフ</param>
		/// <returns>エラーコード</returns>
		public int SetPicture(PictureOpt opt, bool b) {
			// Booleans are passed to the native library as 1 or 0.
			return MlpSetPicture((int)opt, (b == true) ? 1 : 0);
		}

		/// <summary>
		/// 画像化した際の画素の表現方式を RGB に設定します。PictureOpt.MODE を指定するのと同義です。
		/// </summary>
		public int SetPictureRGB() {
			return MlpSetPictureRGB();
		}
		
		/// <summary>
		/// 画像化した際の画素の表現方式を CMYK に設定します。PictureOpt.MODE を指定するのと同義です。
		/// </summary>
		public int SetPictureCMYK() {
			return MlpSetPictureCMYK();
		}

		/// <summary>
		/// 画像化した際の画素の表現方式を Gray に設定します。PictureOpt.MODE を指定するのと同義です。
		/// </summary>
		public int SetPictureGray() {
			return MlpSetPictureGray();
		}

		/// <summary>
		/// ディザを有効にします。
		/// </summary>
		public int SetPictureDither() {
			return MlpSetPictureDither();
		}
        
		/// <summary>
		/// ２値化を有効にします。
		/// </summary>
		public int SetPictureBW() {
			return MlpSetPictureBW();
		}
        
		/// <summary>
		/// 透過を有効にします。
		/// </summary>
		/// <param name="b">透過を有効にするかどうか</param>
		public int SetPictureTransparent(bool b)
        {
            // Passing false calls the separate untransparent entry point rather than doing
            // nothing.
            if(b == true)
            {
                return MlpSetPictureTransparent();
            }
            return MlpSetPictureUntransparent();
        }

		/// <summary>
		/// 回転角を取得します。
		/// </summary>
		/// <param name="pageNum">ページ番号</param>
		/// <param name="rotate">回転角（０、９０、１８０、２７０の何れか）</param>
		/// <returns>エラーコード</returns>
		public int GetPageRotation(int pageNum, out int rotate) {
			return MlpGetPageRotation(pageNum, out rotate);
		}
        
		/// <summary>
		/// ページ境界情報を取得します。
		/// </summary>
		/// <param name="pageNum">ページ番号</param>
		/// <param name="kind">ページボックス種別</param>
		/// <param name="userUnit">１ユーザ単位の大きさ（pt）</param>
		/// <param name="left">ページ境界の左端（ユーザ単位）</param>
		/// <param name="bottom">ページ境界の下端（ユーザ単位）</param>
		/// <param name="right">ページ境界の右端（ユーザ単位）</param>
		/// <param name="top">ページ境界の上端（ユーザ単位）</param>
		/// <returns>エラーコード</returns>
		public int GetPageBoundary(int pageNum, BoundaryBox kind, out float userUnit, out float left, out float bottom, out float right, out float top) {
			// The box kind is passed to the native library as its integer value.
			return MlpGetPageBoundary(pageNum, (int)kind, out userUnit, out left, out bottom, out right, out top);
		}

		/// <summary>
		/// ページ境界情報を取得します。
		/// </summary>
		/// <param name="pageNum">ページ番号</param>
		/// <param name="kind">ページボックス種別</param>
		/// <param name="userUnit">１ユーザ単位の大きさ（pt）</param>
		/// <param name="left">ページ境界の左端（ユーザ単位）</param>
		/// <param name="bottom">ページ境界の下端（ユーザ単位）</param>
		/// <param name="right">ページ境界の右端（ユーザ単位）</param>
		/// <param name="top">ページ境界の上端（ユーザ単位）</param>
		/// <returns>エラーコード</returns>
		public int GetPageRawBoundary(int pageNum, BoundaryBox kind, out float userUnit, out float left, out float bottom, out float right, out float top) {
			// The box kind is passed to the native library as its integer value.
			return MlpGetPageRawBoundary(pageNum, (int)kind, out userUnit, out left, out bottom, out right, out top);
		}

		public int MemoryState(out ulong load, out ulong total, out ulong avail) {
			return MlpMemoryState(out load, out total, out avail);
		}
		
		/// <summary>
		/// スタンプ追加で使用するスタンプ情報をファイルから読み込みます。
		/// </summary>
		/// <param name="filePath">スタンプ情報を含んだXMLファイルへのファイルパス。</param>
		/// <returns>エラーコード。</returns>
		public int SetStampFile(string filePath) {
			return MlpSetStampFileW(filePath);
		}

		/// <summary>
		/// スタンプ追加で使用するスタンプ情報をメモリ状のXMLデータから取得します。
		/// </summary>
		/// <param name="data">スタンプ情報を含んだXMLデータ。</param>
		/// <param name="length">渡したXMLデータの長さ。</param>
		/// <returns>エラーコード。</returns>
		public int SetStampData(string data, int length) {
			// The length is cast to UInt32, so a negative value reaches the native library as a
			// very large count.
			return MlpSetStampDataW(data, (UInt32)length);
		}

		/// <summary>
		/// スタンプ追加で使用するスタンプ情報をメモリ状のXMLデータから取得します。
		/// </summary>
		/// <param name="data">スタンプ情報を含んだXMLデータ。</param>
		/// <returns>エラーコード。</returns>
		public int SetStampData(string data) {
			// The length is the UTF-16 character count, not a byte count. A null string throws
			// NullReferenceException.
			return MlpSetStampDataW(data, (UInt32)data.Length);
		}

		/// <summary>
		/// PDF ドキュメントにスタンプを追加します。
		/// SetStampFile で XML ファイルの読み込みを行った後に使用します。
		/// </summary>
		/// <returns>エラーコード。</returns>
		public int PaintStamp() {
			return MlpPaintStamp();
		}

		/// <summary>
		/// SetStampFile で読み込んだスタンプ情報をリセットします。
		/// </summary>
		/// <returns>エラーコード。</returns>
		public int ResetStamp() {
			return MlpResetStamp();
		}
	
		/// <summary>
		/// スタンプ情報ファイルの【name】属性に指定した文字列で
		/// PDFスタンプを加えます。
		/// </summary>
		/// <param name="name">スタンプ情報ファイル内の【name】属性に指定した文字列。</param>
		/// <returns>エラーコード。</returns>
		public int PaintStampName(string name) {
			return MlpPaintStampNameW(name);
		}	 

		/// <summary>
		/// XMLファイルで指定したスタンプを加えます。
		/// </summary>
		/// <param name="filePath">スタンプ情報を含んだXMLファイルへのファイルパス。</param>
		/// <returns>エラーコード。</returns>
		public int PaintStampFile(string filePath) {
			return MlpPaintStampFileW(filePath);
		}

		/// <summary>
		/// XMLデータで指定したスタンプを加えます。
		/// </summary>
		/// <param name="data">スタンプ情報を含んだXMLデータ。</param>
		/// <param name="length">渡したXMLデータの長さ。</param>
		/// <returns>エラーコード。</returns>
		public int PaintStampData(string data, int length) {
			// The length is cast to UInt32, so a negative value reaches the native library as a
			// very large count.
			return MlpPaintStampDataW(data, (UInt32)length);
		}

		/// <summary>
		/// XMLデータで指定したスタンプを加えます。
		/// </summary>
		/// <param name="data">スタンプ情報を含んだXMLデータ。</param>
		/// <returns>エラーコード。</returns>
		public int PaintStampData(string data) {
			// The length is the UTF-16 character count, and a null string throws before the native
			// call.
			return MlpPaintStampDataW(data, (UInt32)data.Length);
		}

		/// <summary>
		/// スタンプ情報ファイルの【name】属性に指定した文字列で
		/// 指定位置に PDFスタンプを加えます。
		/// </summary>
		/// <param name="name">スタンプ情報ファイル内の【name】属性に指定した文字列。</param>
		/// <param name="xPos">水平位置。</param>
		/// <param name="yPos">垂直位置。</param>
		/// <returns>エラーコード。</returns>
		public int PaintStampNamePos(string name, float xPos, float yPos) {
			return MlpPaintStampNamePosW(name, xPos, yPos);
		}	 

		/// <summary>
		/// スタンプファイル名を指定します。
		/// PaintStampSingleFile, PaintStampSingleData で使用するための設定です。
		/// PaintStampSingleFile を実行後, このスタンプ情報は消去されます。
		/// </summary>
		/// <param name="filePath">スタンプ情報を含んだXMLファイルへのファイルパス。</param>
		/// <returns>エラーコード。</returns>
		public int SetStampSingleFile(string filePath) {
			return MlpSetStampSingleFileW(filePath);
		}

		/// <summary>
		/// スタンプ情報をメモリ状の XML データから取得します。
		/// PaintStampSingleFile, PaintStampSingleData で使用するための設定です。
		/// PaintStampSingleFile を実行後, このスタンプ情報は消去されます。
		/// </summary>
		/// <param name="data">スタンプ情報を含んだXMLデータ。</param>
		/// <param name="length">渡したXMLデータの長さ。</param>
		/// <returns>エラーコード。</returns>
		public int SetStampSingleData(string data, int length) {
			// The length is cast to UInt32, so a negative value reaches the native library as a
			// very large count.
			return MlpSetStampSingleDataW(data, (UInt32)length);
		}

		/// <summary>
		/// スタンプ情報をメモリ状の XML データから取得します。
		/// PaintStampSingleFile, PaintStampSingleData で使用するための設定です。
		/// PaintStampSingleFile を実行後, このスタンプ情報は消去されます。
		/// </summary>
		/// <param name="data">スタンプ情報を含んだXMLデータ。</param>
		/// <returns>エラーコード。</returns>
		public int SetStampSingleData(string data) {
			// The length is the UTF-16 character count, and a null string throws before the native
			// call.
			return MlpSetStampSingleDataW(data, (UInt32)data.Length);
		}

		/// <summary>
		/// XMLファイルで指定したスタンプを加えます。
		/// </summary>
		/// <param name="filePath">スタンプ情報を含んだXMLファイルへのファイルパス。</param>
		/// <returns>エラーコード。</returns>
		public int PaintStampSingleFile(string filePath) {
			return MlpPaintStampSingleFileW(filePath);
		}

		/// <summary>
		/// PDF ドキュメントを保存します。
		/// OpenNewDoc で作成したドキュメントや、バッチ処理を行った
		/// ドキュメントを保存する場合に使用して下さい。
		/// </summary>
		/// <param name="filePath">保存先ファイルパス。</param>
		/// <returns>エラーコード。</returns>
		public int SavePDF(string filePath) {
			return MlpSavePDFW(filePath);
		}
    }
}
