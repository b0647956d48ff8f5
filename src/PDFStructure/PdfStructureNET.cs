/*
 * Exposes the native PDF library PdfStructure.dll to .NET through P/Invoke, along with the integer
 * codes its calls take and return. Structure declares the flat entry points, registers a
 * per-process resolver that loads the library from an architecture-named folder beside the
 * assembly, and keeps the last callback delegate reachable. It also lazily creates a PdfExtractor
 * that drives the same library. None of the declared entry points take a document or session
 * handle, so every Structure instance works against the library's single shared state.
 * AddUnmanagedDllDir has to run before the first native call for its resolver to decide where the
 * library is loaded from. The enums mirror option, error and mode numbers, and many of them carry
 * MLP_-prefixed aliases with equal values.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using TalvoDor.PdfExtractorN;

namespace TalvoDor.PDFStructure
{
	/// <summary>
	/// スタンプやページの枠（x, y は左下、ページ座標系）
	/// </summary>
	public class StampBoundary
	{
		public float x;
		public float y;
		public float w;
		public float h;

		/// <summary>
		/// Stores the four values exactly as given and does not check that w or h is positive.
		/// </summary>
		public StampBoundary(float x, float y, float w, float h)
		{
			this.x = x;
			this.y = y;
			this.w = w;
			this.h = h;
		}
	}

	/// <summary>
	/// verbose 通知で渡されるスタンプ情報
	/// </summary>
	public class StampInfo
	{
		public int page_num;
		public int page_rotate;
		public StampBoundary page;
		public string stamp_name;
		public StampLayer stamp_layer;
		public StampBoundary stamp;
	}

	/// <summary>
	/// ネイティブライブラリ PdfStructure.dll の呼び出し口。プロセスに一つの状態を共有する。
	/// </summary>
	public class Structure
	{
		/// <summary>
		/// Dispose(bool) sets this to true whether or not disposing is true, so once it is set,
		/// later calls never reach MlpUninitialize.
		/// </summary>
		protected bool _disposed;

		/// <summary>
		/// The native side passes only a raw pointer, so the handler has to decode it itself. When
		/// this delegate goes to MlpSetPictureCallback, it is marshalled as a function pointer.
		/// </summary>
		protected delegate void verboseCallback(IntPtr info);

		// The native side keeps calling the last callback handed over, so the delegate must stay
		// reachable.
		static verboseCallback _verbose;

		/// <summary>
		/// This flag is read and written only under the lock in AddUnmanagedDllDir.
		/// NativeLibrary.SetDllImportResolver throws InvalidOperationException if the assembly
		/// already has a resolver, and the flag keeps a second call from reaching it.
		/// </summary>
		static bool _resolverAdded;

		/// <summary>
		/// This stays null until Extractor is first read. Each Structure gets its own extractor,
		/// but they all drive the same native extraction state.
		/// </summary>
		PdfExtractor _extractor;

		/// <summary>
		/// このインスタンスのページオブジェクト抽出器（初回使用時に作成）
		/// </summary>
		public PdfExtractor Extractor
		{
			get
			{
				// The extractor is created on first access, so merely constructing a Structure
				// never builds one.
				if (_extractor == null)
				{
					_extractor = new PdfExtractor();
				}
				return _extractor;
			}
		}

		/// <summary>
		/// Loads the native library from the folder beside the assembly named for the process
		/// architecture (x64, arm64 ...). The resolver is registered once per process.
		/// </summary>
		protected static void AddUnmanagedDllDir()
		{
			// The lock on the type object makes concurrent first callers register the resolver
			// only once.
			lock (typeof(Structure))
			{
				if (_resolverAdded)
				{
					return;
				}
				Assembly asm = typeof(Structure).Assembly;
				// The folder is the assembly's folder plus the lowercased architecture name. For
				// example, an assembly in C:\app on a 64-bit x86 process gives C:\app\x64, and on
				// Arm64 it gives C:\app\arm64. ToLowerInvariant turns the enum name X64 into x64.
				string dir = Path.Combine(Path.GetDirectoryName(asm.Location),
					RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
				// The resolver applies only to DllImport declarations in this assembly. The name
				// it receives is the attribute string, PdfStructure.dll, so it looks for
				// dir\PdfStructure.dll.
				NativeLibrary.SetDllImportResolver(asm, (name, assembly, path) =>
				{
					string file = Path.Combine(dir, name);
					// Returning IntPtr.Zero hands the lookup back to the runtime's default search.
					// A file missing from the architecture folder therefore does not fail at this
					// point.
					return File.Exists(file) ? NativeLibrary.Load(file) : IntPtr.Zero;
				});
				// The flag is set only after registration succeeds, so if SetDllImportResolver
				// throws, a later call tries again.
				_resolverAdded = true;
			}
		}

		/// <summary>
		/// Follows the usual dispose pattern. A call with disposing false only marks the instance
		/// disposed and makes no native call.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing && !_disposed)
			{
				// MlpUninitialize takes no argument, so it tears down the library as a whole and
				// not only what this instance used.
				MlpUninitialize();
			}
			_disposed = true;
		}

		/// <summary>
		/// A-suffixed entry points keep the default ANSI string marshalling. W-suffixed ones
		/// declare CharSet.Unicode and receive UTF-16 strings.
		/// </summary>
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpInitializeA(string license);
		[DllImport("PdfStructure.dll")]
		protected static extern void MlpUninitialize();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpAddLicenseA(string license);
		[DllImport("PdfStructure.dll")]
		protected static extern void MlpShowLicenseInfo();
		/// <summary>
		/// The StringBuilder is passed as a writable buffer. The size argument should not exceed
		/// its Capacity, since that is the buffer the native side can write into.
		/// </summary>
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpLicenseInfoStrA(StringBuilder info, int size);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetLicenseError();
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpLoadInitFileW(string fileName);
		/// <summary>
		/// The data length is passed separately from the string, so it has to be computed by the
		/// caller.
		/// </summary>
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpLoadInitDataW(string xmlData, int dataLen);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpOpenDocW(string fileName, string password);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpOpenDoc0W(string fileName, string ownerPassword, string userPassword);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpOpenNewDoc(int width, int height, int rotate, IntPtr reserved);
		/// <summary>
		/// The byte array is marshalled for the duration of the call only. len is passed separately
		/// and should not exceed data.Length.
		/// </summary>
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpOpenMemDocA(byte[] data, uint len, string password);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpOpenMemDoc0A(byte[] data, uint len, string ownerPassword, string userPassword);
		[DllImport("PdfStructure.dll")]
		protected static extern void MlpCloseDoc();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpPageCount();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpUseCMS();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpUnuseCMS();
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpSetRGBProfileW(string fileName);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpSetCMYKProfileW(string fileName);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpSetGrayProfileW(string fileName);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpCreatePictW(int pageNumber, string outputFilePath);
		/// <summary>
		/// This declaration and the next bind the same native entry point: one receives an int and
		/// the other writes text into a StringBuilder. DocumentOpt items such as OCG_COUNT describe
		/// counts while PDF_AUTHOR describes text, so the overload has to match the item requested.
		/// </summary>
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetDocumentInfo(int opt, out int data);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpGetDocumentInfo(int opt, StringBuilder data);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetLibraryInfo(int opt, out int data);
		/// <summary>
		/// Returns both pixel dimensions through out parameters. The X and Y variants below return
		/// one dimension each as their result.
		/// </summary>
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetPicturePixel(int pageNum, out int x, out int y);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetPicturePixelX(int pageNum);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetPicturePixelY(int pageNum);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpSetPicture(int opt);
		/// <summary>
		/// The C side has no overloading, so each managed MlpSetPicture overload maps to a
		/// differently named export chosen by argument types: int, double, two ints, or a callback.
		/// </summary>
		[DllImport("PdfStructure.dll", EntryPoint = "MlpSetPictureInt")]
		protected static extern int MlpSetPicture(int opt, int val);
		[DllImport("PdfStructure.dll", EntryPoint = "MlpSetPictureDouble")]
		protected static extern int MlpSetPicture(int opt, double val);
		[DllImport("PdfStructure.dll", EntryPoint = "MlpSetPictureInt2")]
		protected static extern int MlpSetPicture(int opt, int val1, int val2);
		/// <summary>
		/// This is private so callers go through MlpSetPicture(int, verboseCallback), which stores
		/// the delegate before handing it over.
		/// </summary>
		[DllImport("PdfStructure.dll", EntryPoint = "MlpSetPictureCallback")]
		static extern int MlpSetPictureCallback(int opt, verboseCallback cb);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpSetPictureRGB();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpSetPictureCMYK();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpSetPictureGray();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpSetPictureDither();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpSetPictureBW();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpSetPictureTransparent();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpSetPictureUntransparent();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetPageRotation(int pageNum, out int rotate);
		/// <summary>
		/// kind is a plain int here. BoundaryBox below holds the page-box numbers 0 to 4.
		/// </summary>
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetPageBoundary(int pageNum, int kind, out float userUnit, out float left, out float bottom, out float right, out float top);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpGetPageRawBoundary(int pageNum, int kind, out float userUnit, out float left, out float bottom, out float right, out float top);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpMemoryState(out ulong load, out ulong total, out ulong avail);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpSetStampFileW(string filePath);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpSetStampDataW(string data, UInt32 length);
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpPaintStamp();
		[DllImport("PdfStructure.dll")]
		protected static extern int MlpResetStamp();
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpPaintStampNameW(string name);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpPaintStampNamePosW(string name, float xPos, float yPos);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpPaintStampFileW(string filePath);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpPaintStampDataW(string data, UInt32 length);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpSetStampSingleFileW(string filePath);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpSetStampSingleDataW(string data, UInt32 length);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpPaintStampSingleFileW(string filePath);
		[DllImport("PdfStructure.dll", CharSet = CharSet.Unicode)]
		protected static extern int MlpSavePDFW(string filePath);

		/// <summary>
		/// The delegate is written to the static field before registration. Otherwise, once the
		/// caller drops its reference, the garbage collector could collect it while native code
		/// still holds the function pointer. Each call replaces the previous delegate for all
		/// instances, since the field is static.
		/// </summary>
		protected static int MlpSetPicture(int opt, verboseCallback cb)
		{
			_verbose = cb;
			return MlpSetPictureCallback(opt, cb);
		}
	}

	/// <summary>
	/// MediaBox
	/// </summary>
	public enum BoundaryBox
	{
		/// <summary>
		/// Numbers for the five PDF page boxes, in the order MediaBox, CropBox, BleedBox, TrimBox,
		/// ArtBox.
		/// </summary>
		MEDIA_BOX = 0,										// MediaBox
		CROP_BOX = 1,										// CropBox
		BLEED_BOX = 2,										// BleedBox
		TRIM_BOX = 3,										// TrimBox
		ART_BOX  = 4,										// ArtBox
	}	

	/// <summary>
	/// コールバックの種類
	/// </summary>
	public enum CallbackMode
	{
		RENDERING_CB = 1,									// レンダリングコールバック
		PROGRESS_CB = 2,									// 進捗コールバック
		RENDERED_CB = 3,									// 描画コールバック
		DRAW_STROKE_PATH_CB = 101,							// 線分描画コールバック
		DEFINE_IMAGE_TILE_CB = 102,							// 画像描画コールバック（通常）
		DEFINE_MASK_IMAGE_TILE_CB = 103,					// 画像描画コールバック（マスク付き）
		DRAW_TILED_IMAGE_CB = 104,							// 画像描画コールバック（通常、マスク付き）
		PAGE_PICT_CREATED_CB = 201,							// ページビットマップ作成完了コールバック
		/// <summary>
		/// The MLP_ names are aliases with identical values. Enum.ToString on such a value returns
		/// one of the equal names, and which one is not defined, so compare values and not names.
		/// </summary>
		MLP_RENDERING_CB = RENDERING_CB,					// レンダリングコールバック
		MLP_PROGRESS_CB = PROGRESS_CB,						// 進捗コールバック
		MLP_RENDERED_CB = RENDERED_CB,
		MLP_DRAW_STROKE_PATH_CB = DRAW_STROKE_PATH_CB,
		MLP_DEFINE_IMAGE_TILE_CB = DEFINE_IMAGE_TILE_CB,
		MLP_DEFINE_MASK_IMAGE_TILE_CB = DEFINE_MASK_IMAGE_TILE_CB,
		MLP_DRAW_TILED_IMAGE_CB = DRAW_TILED_IMAGE_CB,
		MLP_PAGE_PICT_CREATED_CB = PAGE_PICT_CREATED_CB,
	}

	/// <summary>
	/// 画像作成位置
	/// </summary>
	public enum CanvasOrigin 
	{
		CORIGIN_CENTER = 0,                //< canvas origin is center
		CORIGIN_LEFT_TOP = 1,                //< canvas origin is left top
		CORIGIN_LEFT_BOTTOM = 2,                //< canvas origin is left bottom
		CORIGIN_RIGHT_TOP = 3,                //< canvas origin is right top
		CORIGIN_RIGHT_BOTTOM = 4,                //< canvas origin is right bottom
	}

	/// <summary>
	/// CIDフォントの cidが 0のグリフが見つからないときに表示を「代替グリフあり」として扱うかどうかを示す。
	/// </summary>
	public enum Cid0GlyphMode
	{
		SHOW_NOTDEF_GLYPH = 0,		//cidが 0のグリフが見つからないときに～として扱う。
		REPLACE_TO_BLANK_GLYPH = 1,	//cidが 0のグリフが見つからないときに～として扱わない。
		IGNORE_CID_0_GLYPH = 2,		//cidが 0のグリフが見つからない場合は、参照を無視して次のグリフ参照を使う。レンダリングしない。
	}

	//--------
	public delegate void DelegatePagePictCreated(int index, int pageNumber, int error);

	/***************************************************************************/
	/* 文書情報の取得項目															*/
	/***************************************************************************/
	public enum DocumentOpt
	{
		PERMISSION_FLAG               = 1201,		//.< ドキュメントの権限情報肯定をする TExnPermissionFlag
		OCG_COUNT                     = 1202,		//.< ドキュメントのオプショナルコンテンツグループ数
		GLYPH_NOT_FOUND_COUNT         = 1203,		//.< グリフが存在しない＝CID_0グリフの表示が行われた文字数
		PDF_AUTHOR                    = 1204,		//.< ドキュメントの著作者名
		NEEDS_PASSWORD                = 1205,		//.< ドキュメントにパスワードが必要であることを返します。
		PRINT_RESTRICTION             = 1207,		//.< ドキュメントの印刷を禁止している事を返します。	//	Acrobat で印刷を開始できない。
		DOCUMENT_TITLE                = 1211,		//.< ドキュメントのタイトルを取得します。
		CREATION_DATE                 = 1212,		//.< ドキュメントの作成日
		MODIFICATION_DATE             = 1213,		//.< ドキュメントの最終修正日
		ENCRYPT_VERSION               = 1214,		//.< 文書の暗号化に使用したバージョン（PDF1.4=1 PDF1.5=2 PDF1.6,1.7=3）
		ENCRYPT_REVISION              = 1215,		//.< 文書の暗号化に使用したリビジョン
		PDF_VERSION                   = 1216,		//.< 文書のバージョン
		MLP_PERMISSION_FLAG = PERMISSION_FLAG,						//.< ドキュメントの権限情報肯定をする TExnPermissionFlag
		MLP_OCG_COUNT = OCG_COUNT,									//.< ドキュメントのオプショナルコンテンツグループ数
		MLP_GLYPH_NOT_FOUND_COUNT = GLYPH_NOT_FOUND_COUNT,			//.< グリフが存在しない＝CID_0グリフの表示が行われた文字数
		MLP_PDF_AUTHOR = PDF_AUTHOR,								//.< ドキュメントの著作者名
		MLP_NEEDS_PASSWORD = NEEDS_PASSWORD,						//.< ドキュメントにパスワードが必要であることを返します。
		MLP_OCG_PROPERTY              = 1206,						//.< ドキュメントのオプショナルコンテンツグループ #0 の使用制限 TExnOcgUsage
		MLP_PRINT_RESTRICTION = PRINT_RESTRICTION,					//.< ドキュメントの印刷を禁止している事を返します。	//	Acrobat で印刷を開始できない。
		MLP_DOCUMENT_TITLE = DOCUMENT_TITLE,						//.< ドキュメントのタイトルを取得します。
		MLP_CREATION_DATE = CREATION_DATE,							//.< ドキュメントの作成日
		MLP_MODIFICATION_DATE = MODIFICATION_DATE,					//.< ドキュメントの最終修正日
		MLP_ENCRYPT_VERSION = ENCRYPT_VERSION,						//.< 文書の暗号化に使用したバージョン（PDF1.4=1 PDF1.5=2 PDF1.6,1.7=3）
		MLP_ENCRYPT_REVISION = ENCRYPT_REVISION,					//.< 文書の暗号化に使用したリビジョン
		MLP_PDF_VERSION = PDF_VERSION,								//.< 文書のバージョン
	}

	/// <summary>
	/// Native status codes, where 0 is success and every failure is negative. Two pairs share a
	/// value: -3 is both MLP_INIT_FILE_OPEN_ERROR and MLP_INIT_DATA_LOAD_ERROR, and -10 is both
	/// MLP_OPEN_ERROR and MLP_FILE_COULDNT_CREATE. A returned -3 or -10 therefore cannot be told
	/// apart by name.
	/// </summary>
	public enum error
	{
		MLP_NO_ERROR                  = 0,			//.< エラー無し
		MLP_ALREADY_INITIALIZED       = -1,	//.< 既に初期化された
		MLP_NOT_INITIALIZED           = -2,	//.< 初期化されていない
		MLP_INIT_FILE_OPEN_ERROR      = -3,	//.< 初期化ファイルが開けない
		MLP_INIT_DATA_LOAD_ERROR = MLP_INIT_FILE_OPEN_ERROR,		//.< 初期化データが作成できない
		MLP_LICENSE_ERROR             = -4,	//.< ライセンスエラー
		MLP_ALREADY_OPENED            = -5,	//.< 既に開いている
		MLP_FILE_OPEN_ERROR           = -6,	//.< ファイルが開けない
		MLP_FILE_IS_NOT_PDF           = -7,	//.< PDFファイルでない
		MLP_FILE_NOT_DECRYPTED        = -8,	//.< PDFファイルの暗号が解けない
		MLP_FILE_NOT_OPENED           = -9,	//.< ファイルが開いていない
		MLP_OPEN_ERROR                = -10,	//.< オープンエラー
		MLP_FILE_COULDNT_CREATE = MLP_OPEN_ERROR,					//.< 保存先ファイルが作成できない
		MLP_PDF_PARSE_ERROR           = -11,	//.< PDFの解析ができない
		MLP_PDF_HAS_NOT_PAGE          = -12,	//.< ページを持っていない
		MLP_INVALID_PAGE_NUMBER       = -13,	//.< 不正なページ番号
		MLP_INVALID_RESOLUTION        = -14,	//.< 不正な解像度指定（30dpi未満もしくは1220dpi以上）
		MLP_INVALID_QUALITY           = -15,	//.< 不正なクォリティ指定（9未満もしくは101以上）
		MLP_NO_OUTPUT_FILE            = -16,	//.< 出力ファイルが指定されていない
		MLP_TOO_LARGE_PIXEL           = -17,	//.< 過大なピクセルが指定された
		MLP_DRAW_ERROR                = -18,	//.< 描画エラー
		MLP_MEMORY_ERROR              = -20,	//.< メモリエラー
		MLP_INVALID_CANVAS_SIZE       = -21,	//.< 不正なカンバスサイズ（1px未満）
		MLP_INVALID_ARG_VALUE         = -22,	//.< 不正な引数の値
		MLP_INVALID_PICTURE_TYPE      = -23,	//.< 不正なピクチャータイプ
		MLP_INVALID_CMD               = -24,	//.< 不正なコマンド引数
		MLP_NO_DATA                   = -25,	//.< ドキュメントデータが無い
		MLP_FAIL_TO_GET_PAGE          = -27,	//.< ページ（の連結）に失敗した。
		MLP_INVALID_DATA              = -30,	//.< 不正なデータ
		MLP_NO_LICENSE_KEY            = -31,	//.< ライセンスキーが有効ではない
		MLP_UNUSABLE_LICENSE          = -32,	//.< ライセンスが有効ではない
		MLP_EXPIRED_LICENSE           = -33,	//.< 利用期限が過ぎている
		MLP_ILLEGAL_OS_LICENSE        = -34,	//.< OS情報が登録情報と違う
		MLP_ILLIGUL_OS_LICENSE = MLP_ILLEGAL_OS_LICENSE,			//.< OS情報が登録情報と違う
		MLP_OUT_OF_BOUND              = -35,	//.< データ参照位置が PDFファイルの範囲を超えている
		MLP_COLOR_PROFILE_NOT_FOUND   =	-36,	//.< カラー変換プロファイルが見つからない
		MLP_INVALID_VER_COLOR_PROFILE = -37,	//.< 非対応バージョンのカラー変換プロファイル
		MLP_INVALID_COLOR_PROFILE     = -38,	//.< カラー変換プロファイルにエラーがある
		MLP_FAIL_TO_COUNT_PAGES       = -39,	//.< ページ数を数えきれなかった
		MLP_INVALID_PDF_VERSION       = -40,	//.< PDFファイルのバージョンが不正
		MLP_FONT_NOT_FOUND            = -41,	//.< カプセル化されていないフォントが指定された
		MLP_ALT_FONT_NOT_FOUND        = -42,	//.< 代替フォントが見つからない
		MLP_FONT_FILE_NOT_OPENED      = -43,	//.< 代替フォントファイルが開けない
		MLP_FONT_NOT_LOADED           = -44,	//.< フォントが読み込めていない
		MLP_GLYPH_NOT_FOUND           = -51,	//.< CIDが 0のグリフが見つかりませんでした
		MLP_UNAVAILABLE_CMD           = -61,		//.< API 未対応
		MLP_CMS_IS_UNUSED             = -62,		//.< CMS 未使用
		MLP_FILE_NOT_EXISTS           = -63,		//.<コールバック中のファイル出力処理において、出力フォルダが作成されていません。
		MLP_EXN_IS_RUNNING            = -64,		//.< PdfExtractor_requestJson 登録中
		MLP_FAIL_TO_CREATE_PICT       = -65,		//.< ピクチャが作成できない
	}

	/***************************************************************************/
	/* LibraryOpt																	*/
	/***************************************************************************/
	public enum LibraryOpt
	{
		/// <summary>
		/// The numbers 101 to 105 here also appear as PictureOpt members with the same values.
		/// </summary>
		LOGICAL_CPU_COUNT = 101,					// 並列数の取得・設定
		THREAD_SPLIT_PAGE = 102,					// 指定ページの並列数の取得・設定（有効値は0, 2）
		THREAD_SPLIT_PAGE_COUNT = 103,				// ページ数が多いもの用
		THREAD_EACH_PAGE = 104,						// ページ切り出し用
		THREAD_EACH_PAGE_COUNT = 105,				// ページ数が少ないもの用
		LICENSE_ERROR_INFO = 1201,					// ライセンスキーエラー詳細情報
		MLP_LICENSE_ERROR_INFO = LICENSE_ERROR_INFO,// ライセンスキーエラー詳細情報
	}
	
	/// <summary>
	/// PictureOpt
	/// </summary>
	public enum PictureOpt
	{
		PICTURE_RGB = 0,
		PICTURE_GRAY = 1,
		PICTURE_DITHER = 2,
		PICTURE_BW = 3,
		PICTURE_FAXG3 = 4,
		PICTURE_FAXG4 = 5,
				
		COMPRESS_NONE = 6,
		COMPRESS_JPEG = 7,
		COMPRESS_DEFLATE = 8,
		COMPRESS_LZW = 9,
		JPEG_QUALITY = 10,
		RESOLUTION_DPI = 11,
		RESOLUTION_XDPI = 12,
		RESOLUTION_YDPI = 13,
		CANVAS_XY = 14,
		CANVAS_X = 15,
		CANVAS_Y = 16,
		PICTURE_XSIZE = 17,
		PICTURE_YSIZE = 18,
		PICTURE_SIZE_UNIT = 19,
		PICTURE_USE_MEDIABOX = 20,
		PICTURE_USE_CROPBOX = 21,
		PICTURE_USE_BLEEDBOX = 22,
		PICTURE_USE_TRIMBOX = 23,
		PICTURE_USE_ARTBOX = 24,
		PIXEL_SIZE_X = 25,
		PIXEL_SIZE_Y = 26,
		FILL_PATH_AA = 27,
		CID_0_GLYPH = 28,
		NOT_DEF_GLYPH = CID_0_GLYPH, //< （alias）cidが 0のグリフが見つからないときをparam1の動作にする（SHOW_NOTDEF_GLYPH|REPLACE_TO_BLANK_GLYPH|IGNORE_CID_0_GLYPH)

		TRUNCATE_PAGE_BBOX = 29,
		PAGE_CLIP_VALUE = 30,
		STROKEPATH_MINIMUM_LINE_WIDTH = 31,
		THRESHOLD_BITONAL = 32,
		THRESHOLD_DITHER = 33,
		PICTURE_CMYK = 36,
		ANTIALIAS_LEVEL = 37,
		/// <summary>
		/// With no explicit value, this takes the previous value plus one, so
		/// DATA_COMPRESSION_LEVEL is 37 + 1 = 38.
		/// </summary>
		DATA_COMPRESSION_LEVEL,
		PICTURE_USE_MEDIA_CROP = 43,
		OCG_USAGE = 44,
		TEXT_ANTIALIAS = 45,
		XY_PIXEL_SIZE_MEM = 47,
		REPLACE_TR2_MODE = 48,
		WATERMARK_TEXT_FILL = 51,
		WATERMARK_TEXT_STROKE = 52,
		BITMAP_IMG_FORMAT = 53,
		CANVAS_ORIGIN = 54,
		USE_ZERO_LINE_WIDTH = 55,
		GRAPHIC_ANTIALIAS_LEVEL = 56,
		TEXT_ANTIALIAS_LEVEL = 57,
		BIGTIFF_CREATION_FLAG = 58,
		ROTATE_PAGE_IMAGE = 60,
		AREA_AVERAGE_FOR_IMG = 61,
		CLIP_BBOX_UNION = 62,
		TRANSPARENT_PICT = 63,
		/// <summary>
		/// These equal the LibraryOpt numbers 101 to 105, so a PictureOpt value can be cast to
		/// LibraryOpt without change.
		/// </summary>
		LOGICAL_CPU_COUNT = 101,          //LIBOPT_LOGICAL_CPU_COUNT,
		THREAD_SPLIT_PAGE = 102,          //LIBOPT_THREAD_SPLIT_PAGE,
		THREAD_SPLIT_PAGE_COUNT = 103,    //LIBOPT_THREAD_SPLIT_PAGE_COUNT,
		THREAD_EACH_PAGE = 104,           //LIBOPT_THREAD_EACH_PAGE,
		THREAD_EACH_PAGE_COUNT = 105,     //LIBOPT_THREAD_EACH_PAGE_COUNT,
		PDF_RESOLUTION = 301,
		PDF_RESOLUTION_X = 302,
		PDF_RESOLUTION_Y = 303,
		PDF_IMAGE_FORMAT = 304,
		/// <summary>
		/// Members from 1001 up enable callbacks. CallbackMode holds a separate set of numbers such
		/// as 101 and 201.
		/// </summary>
		STROKEPATH_ENABLE_CALLBACK = 1001, //< set call back function for stroke path drawing
		TILE_IMAGE_ENABLE_CALLBACK = 1002, //< set call back function for image drawing (objects created by "Do" operator, not include inline image object)
		TILE_MASK_IMG_ENABLE_CALLBACK = 1003, //< set call back function for image drawing with mask
		TILING_ENABLE_CALLBACK = 1004, //< set call back function for both of "TILE_IMAGE_ENABLE_CALLBACK" and "TILE_MASK_IMG_ENABLE_CALLBACK"
		TILING_IGNORE_PROCESS = 1005, //< Tiling image callback ignore process
        SUPPRESS_ALPHA_CHANNEL_ON_CB = 1006,  //< 透明度計算を行わないPNG画像の出力を可能にするか否かを定める

        PAGE_PICT_CREATED_ENABLE_CALLBACK = 1007,//< ページビットマップ作成完了コールバックを利用可能とするか否かを定める
		ALLOW_PDF_14_TO_17 = 1101, //< PDF1.4(bit:0)～PDF1.7(bit:3)を処理対象とする場合は1で、それ以外は0
		ALLOW_PDF_10_TO_17 = 1102, //< PDF1.0(bit:0)～PDF1.7(bit:7)を処理対象とする場合は1で、それ以外は0
		ALLOW_PDF_14_TO_20 = 1103, //< PDF1.4(bit:4)～PDF2.0(bit:10)を処理対象とする場合は1で、それ以外は0
		ALLOW_PDF_ALL = 1104, //< PDF1.0～PDF2.0（PDF読み取り出力機能が対応できるバージョン）を処理対象とする場合は1で、それ以外は0
	}

	/// <summary>
	/// ピクチャ単位
	/// </summary>
	public enum PictureUnit
	{
		PICTURE_UNIT_PERCENT = 1,	// 相対指定（%で指定）
		PICTURE_UNIT_INCH = 2,		// インチで指定
		PICTURE_UNIT_MM = 3,		// ミリメートル指定

		MLP_PICTURE_UNIT_PERCENT = PICTURE_UNIT_PERCENT,
		MLP_PICTURE_UNIT_INCH = PICTURE_UNIT_INCH,
		MLP_PICTURE_UNIT_MM = PICTURE_UNIT_MM,
	}

	/// <summary>
	/// （抽出テキストの）記録指定。
	/// </summary>
	public enum StampLayer
	{
		/// <summary>
		/// No explicit values are given, so the members take 0 to 3 in declaration order, with
		/// StampLayerUnknown as 3.
		/// </summary>
		StampLayerAnnotation,
		StampLayerForeground,
		StampLayerBackground,
		StampLayerUnknown,
	}

	/// <summary>
	/// TIFF の圧縮方式
	/// </summary>
	public enum TiffCompressMode
	{
		/// <summary>
		/// These are 0 to 3 and differ from PictureOpt's COMPRESS_NONE to COMPRESS_LZW, which are 6
		/// to 9. The two sets cannot be cast into each other.
		/// </summary>
		TIFF_COMPRESS_NONE = 0,
		TIFF_COMPRESS_JPEG = 1,
		TIFF_COMPRESS_DEFLATE = 2,
		TIFF_COMPRESS_LZW = 3,

		MLP_TIFF_COMPRESS_NONE = TIFF_COMPRESS_NONE,
		MLP_TIFF_COMPRESS_JPEG = TIFF_COMPRESS_JPEG,
		MLP_TIFF_COMPRESS_DEFLATE = TIFF_COMPRESS_DEFLATE,
		MLP_TIFF_COMPRESS_LZW = TIFF_COMPRESS_LZW,
	}

	/// <summary>
	/// 透かしの描画レイヤー
	/// </summary>
	public enum WatermarkLayer
	{
		/// <summary>
		/// WML_NO_PAINT is 0, so a default-initialized WatermarkLayer means no watermark painting.
		/// </summary>
		WML_NO_PAINT = 0,
		WML_FOREGROUND = 1,
		WML_BACKGROUND = 2,
	}
}
