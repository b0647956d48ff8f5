namespace TalvoDor
{
    namespace PdfExtractorN
    {
        /// <summary>
        /// Each EXN_ name shares its value with the short name after it: an unvalued member takes
        /// the previous value plus one, so EXN_OBJ_PATH is 1 and EXN_OBJ_TEXT is 2. Values are not
        /// unique, so ToString and switch labels cannot tell the paired names apart.
        /// </summary>
        public enum EExnObject {
            EXN_OBJ_UNKNOWN = 0,
            OBJ_UNKNOWN = 0,
            EXN_OBJ_PATH,	/* path, i.e., lines spline, clip path etc. */
            OBJ_PATH = 1,
            EXN_OBJ_TEXT,	/* text */
            OBJ_TEXT = 2,
            OBJ_IMAGE = 3,	/* image */
            OBJ_SHADE = 4,	/* shading */
            OBJ_BEGIN_CLIP = 5,	/* start of clip, i.e. like a 'q' */
            OBJ_END_CLIP = 6,	/* end of clip, i.e. like a 'Q' */
            OBJ_PATTERN1 = 7,	/* pattern without paint graphics states */
            OBJ_PATTERN2 = 8,	/* pattern with paint graphics states */
            /// <summary>
            /// Lies outside the 0 to 8 run, so a range check on object kinds will not admit it.
            /// </summary>
            EXN_OBJ_EMPTY = 99	/* Internal type used for dealing with completely clipped objects */
        }

        /// <summary>
        /// Bit flags are combined with OR, but the enum has no [Flags] attribute, so ToString
        /// prints a number for mixes that have no named constant.
        /// </summary>
        public enum EExnDrawMode {
            EXN_DRAW_UNKNOWN = 0,
            DRAW_UNKNOWN = 0,
            /// <summary>
            /// Takes 1 from the unvalued rule, the same as DRAW_STROKE; EXN_DRAW_FILL then takes 2.
            /// </summary>
            EXN_DRAW_STROKE,
            DRAW_STROKE = 1,
            EXN_DRAW_FILL,
            DRAW_FILL = 2,
            DRAW_EVENODD = 4,	/* even-odd fill rule  */
            /* Reserved */		/* bit 3 */
            DRAW_PATH = 8,	/* path drawing */
            DRAW_TEXT = 16,	/* text drawing */
            DRAW_IMAGE = 32,	/* image drawing */
            DRAW_CLIP = 64,	/* clip path */
            /* Reserved */		/* bit 7..15  */

            /* High order word used for drawing patterns */

            /* Common drawing modes. Composite constants could be
             * defined for other combinations that are commonly used.
             * These could either be used in stages after the drawing mode
             * is changed to 'safe' modes by the implementation (to simplify
             * their implementation) or the implementation must ensure
             * these composite values can never occur.
             */
            /* Grafical path modes */
            DRAW_FILL_STROKE = 3,
            /// <summary>
            /// DRAW_NONE, DRAW_TEXT_NONE and DRAW_PATH_NONE are all 0, so a mode of zero does not
            /// show whether text or a path was meant.
            /// </summary>
            DRAW_NONE = 0,
            /// <summary>
            /// Composite values must stay equal to the OR of their bits, for example 2 | 64 = 66;
            /// change a bit and every composite built on it must change too.
            /// </summary>
            DRAW_FILL_CLIP = 66,	/* DRAW_FILL=2 | DRAW_CLIP */
            DRAW_STROKE_CLIP = 65,	/* DRAW_STROKE=1 | DRAW_CLIP */
            DRAW_FILL_STROKE_CLIP = 67, /* DRAW_FILL_STROKE = 3, DRAW_CLIP */

            /* Text drawing modes */
            DRAW_TEXT_FILL = 18,	/* DRAW_FILL=2 | DRAW_TEXT=16 */
            DRAW_TEXT_STROKE = 17,	/* DRAW_STROKE=1 | DRAW_TEXT=16 */
            DRAW_TEXT_FILL_STROKE = 19,	/* DRAW_FILL=2 | DRAW_TEXT=16, DRAW_STROKE=1 */
            DRAW_TEXT_NONE = 0,     /* Not drawn (not in PDF, but useful for OCR) */
            DRAW_TEXT_FILL_CLIP = 82, /* DRAW_FILL | DRAW_TEXT | DRAW_CLIP */
            DRAW_TEXT_STROKE_CLIP = 81, /* DRAW_STROKE | DRAW_TEXT | DRAW_CLIP */
            DRAW_TEXT_FILL_STROKE_CLIP = 83, /* DRAW_FILL | DRAW_TEXT | DRAW_STROKE | DRAW_CLIP */
            DRAW_TEXT_CLIP = 80,   /* DRAW_TEXT | DRAW_CLIP */

            /* Path drawing modes */
            DRAW_PATH_FILL = 10,	/* DRAW_FILL=2 | DRAW_PATH=8 */
            DRAW_PATH_STROKE = 9,	/* DRAW_STROKE=1 | DRAW_PATH=8 */
            DRAW_PATH_FILL_STROKE = 11,	/* DRAW_FILL=2 | DRAW_PATH=8, DRAW_STROKE=1 */
            DRAW_PATH_NONE = 0,		/* No path drawing */
            DRAW_PATH_FILL_CLIP = 74,	/* DRAW_PATH=8 | DRAW_FILL=2 | DRAW_CLIP */
            DRAW_PATH_STROKE_CLIP = 73,	/* DRAW_PATH=8 | DRAW_STROKE=1 | DRAW_CLIP */
            DRAW_PATH_FILL_STROKE_CLIP = 75, /* DRAW_PATH=8 | DRAW_FILL=2 | DRAW_STROKE=1 | DRAW_CLIP */
            DRAW_PATH_CLIP = 72 /* DRAW_PATH=8 | DRAW_CLIP */
        }

        /* Bit set of object to extract (only EXTRACT_* should be used) */
        public enum EExnExtractObject {
            /// <summary>
            /// Sets the low 16 bits, which covers every EXTRACT_ bit from 1 to 64 and leaves room
            /// for more.
            /// </summary>
            EXTRACT_ALL = 0xffff,
            EXTRACT_PATH = 1,
            EXTRACT_TEXT = 2,
            EXTRACT_IMAGE = 4,
            EXTRACT_MASK = 8,
            EXTRACT_CLIP = 16,	/* Not used - clip objects always extracted */
            EXTRACT_TILE = 32,
            EXTRACT_SHADE = 64
        }

        public enum EExnPathOperator {
            PATH_OPERATOR_MOVETO = 1,
            PATH_OPERATOR_LINETO = 2,
            PATH_OPERATOR_CURVETO = 3,
            PATH_OPERATOR_CURVETOV = 4, /* (when c0 = the current path point) */
            PATH_OPERATOR_CURVETOY = 5, /* (when c1 = the last point of the path ) */
            PATH_OPERATOR_CLOSEPATH = 6, /* (Which basically adds a line to the starting point (LINETO)) */
            PATH_OPERATOR_RECT = 7 /* (This is a short cut for MOVETO, LINETO, LINETO, LINETO, LINETO, CLOSE) */
        }

        /// <summary>
        /// Edges are whole numbers; the corner comments take y as growing upward, so y1 is at least
        /// y0 for a rectangle that is not empty.
        /// </summary>
        public struct TExnRect {
            public int x0, y0;	/* Bottom left corner */
            public int x1, y1;	/* Top right corner */
        }

        public enum EExnLinecap {
            EXN_LINECAP_BUTT = 0,	/* butt end cap (default) */
            EXN_LINECAP_ROUND = 1,		/* round end cap */
            EXN_LINECAP_PROJECTING_SQUARE = 2,	/* Not supported */
            EXN_LINECAP_UNDEF = 3
        };


        public enum EExnLinejoin {
            EXN_LINEJOIN_MITER = 0,	/* default */
            EXN_LINEJOIN_ROUND = 1,
            EXN_LINEJOIN_BEVEL = 2,
            EXN_LINEJOIN_UNDEF = 3
        };

        /* Maps the object's own space to page space, as a PDF matrix does */
        public struct TExnMatrix {
            public float a, b, c, d, e, f;
        }

        /* Only the fields of colorspace hold the colour; COLOR_NONE has none */
        public struct TExnColor {
            public EExnColorspace colorspace;
            public float r, g, b;
            public float c, m, y, k;
            public float gray;
        }

        /* Same layout as PExnLine */
        public struct TExnLine {
            public float width;
            public float miterLimit;
            public EExnLinecap cap;
            public EExnLinejoin join;
            public int dash_len;	/* 0 implies solid dash */
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32)]
            public float[] dash_list;
            public float dash_phase;
        }

        public struct TExnChar {
            public int unicode;
            public int gid;
            public float x, y;	/* Glyph origin on the page */
        }

        public class TExnFont {
            public string baseName;
            public string familyName;
            public float size;
        }

        public class TExnText {
            public TExnMatrix trm;
            public TExnRect bbox;
            public TExnColor fill_color;
            public TExnColor stroke_color;
            public EExnDrawMode draw_mode;
            public TExnFont font;
            public int length;
            public TExnChar[] chars;
        }

        public class TExnPathCmd {
            public EExnPathOperator op;
            public float[] param;
        }

        public class TExnPath {
            public TExnMatrix trm;
            public TExnRect bbox;
            public TExnColor fill_color;
            public TExnColor stroke_color;
            public EExnDrawMode draw_mode;
            public bool even_odd;
            public int cmd_len;
            public TExnPathCmd[] cmd;
        }

        public class TExnPict {
            public int x, y;	/* Top-left in the page image */
            public int width, height;
            public int n;	/* Bytes per pixel */
            public byte[] samples;
        }
    }
}
