/*
 * Works on raw native memory through pointer casts and fixed byte offsets. It covers cast and
 * identity helpers, a keyed node container whose 72-byte nodes hold a 40-byte value 32 bytes in,
 * an owning facet pointer slot, single-byte C stdio wrappers, and a growable run of 184-byte
 * VDDK_FAILURE_FRAME elements tracked through pointer slots. Most methods only cast and forward,
 * so a call such as fvq passes through several layers before memory is touched. fst and fyr
 * saturate byte counts before allocation through etc, and VDDK_Exit is guarded by the shared
 * g_init flag.
 */
using std;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
	/// <summary>
	/// Two stacked reinterpret casts (pm to ps to pt to pp) through hay and haz, so the result is
	/// the same address as h.
	/// </summary>
	internal static pp* hax(pm* h)
	{
		pp* result = haz(hay((ps*)h));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fnv(ph* h, sbyte** _Left, sbyte** _Right)
	{
		// h is re-viewed as pn through hbc, and the comparison itself is left to fne.
		bool result = fne(hbc((pm*)h), _Left, _Right);
		return result;
	}

	internal static pt* hay(ps* h)
	{
		pt* result = (pt*)h;
		return result;
	}

	internal static pp* haz(pt* h)
	{
		pp* result = (pp*)h;
		return result;
	}

	internal unsafe static pn* hbc(pm* h)
	{
		pn* result = hbd((ps*)h);
		return result;
	}

	internal static pn* hbd(ps* h)
	{
		pn* result = (pn*)h;
		return result;
	}

	internal static piecewise_construct_t* fnx(piecewise_construct_t* _Arg)
	{
		piecewise_construct_t* result = _Arg;
		return result;
	}

	internal static pz* fny(pz* _Arg)
	{
		pz* result = _Arg;
		return result;
	}

	internal static da* fnz(da* _Arg)
	{
		da* result = _Arg;
		return result;
	}

	internal static pk* foc(pk* _Arg)
	{
		pk* result = _Arg;
		return result;
	}

	internal static bool* fod(bool* _Arg)
	{
		bool* result = _Arg;
		return result;
	}

	internal static pk* foe(pk* _Arg)
	{
		pk* result = _Arg;
		return result;
	}

	internal static pb* fof(pb* h)
	{
		fok((pw*)h);
		pb* result = h;
		return result;
	}

	internal static pb* fku(pb* h)
	{
		flc((pw*)h);
		return h;
	}

	internal static void fog(pm* h, pq* _Pnode)
	{
		flv(fko(h), _Pnode);
	}

	internal static pw* flc(pw* h)
	{
		*(long*)h = 0L;
		return h;
	}

	internal static pl* fon(pl* _Arg)
	{
		pl* result = _Arg;
		return result;
	}

	internal static pk* fos(pk* h)
	{
		fof((pb*)h);
		pk* result = h;
		return result;
	}

	internal unsafe static ulong fot(ph* h)
	{
		// The answer comes from fou, which ignores its argument and returns a fixed constant.
		ulong result = fou(hba((pm*)h));
		return result;
	}

	internal unsafe static ulong fou(pu* A_0)
	{
		ulong result = 384307168202282325uL;
		return result;
	}

	internal static pu* hba(pm* h)
	{
		pu* result = hbb(hay((ps*)h));
		return result;
	}

	internal static pu* hbb(pt* h)
	{
		pu* result = (pu*)h;
		return result;
	}

	internal static da* fov(da* h, _Exact_args_t A_0)
	{
		return h;
	}

	internal unsafe static qb* fow(qb* h, sbyte** _Arg)
	{
		*(long*)h = fnl(_Arg);
		return h;
	}

	internal static pl* fox(pl* h, piecewise_construct_t __unnamed000, pz* _Val1, da* _Val2)
	{
		// pd and pc are empty default values passed only to select the foz overload.
		pc pc = default(pc);
		pd pd = default(pd);
		foz(h, _Val1, _Val2, pd, pc);
		return h;
	}

	internal static pq* foy(ph* h, pq* _Node, pl* __unnamed001)
	{
		pq* result = _Node;
		return result;
	}

	internal static pz* fpa(pz* _Arg)
	{
		pz* result = _Arg;
		return result;
	}

	internal static sbyte** fpb(pz* _Tuple)
	{
		// The first 8 bytes of _Tuple hold a pointer, which is read out and returned as an
		// sbyte**.
		sbyte** result = fpc((sbyte**)(*(long*)_Tuple));
		return result;
	}

	internal static sbyte** fpc(sbyte** _Arg)
	{
		sbyte** result = _Arg;
		return result;
	}

	internal static _Facet_base** fph(_Facet_base** _Arg)
	{
		_Facet_base** result = _Arg;
		return result;
	}

	internal unsafe static ll* fpi(ll* h, _Zero_then_variadic_args_t __unnamed000, _Facet_base** s)
	{
		*(long*)h = *(long*)fph(s);
		return h;
	}

	internal unsafe static li* fpk(li* h, _Facet_base* _Ptr)
	{
		fpj((lj*)h, _Ptr);
		return h;
	}

	internal static lk* fpm(ll* h)
	{
		lk* result = (lk*)h;
		return result;
	}

	internal static lk* fpn(lj* h)
	{
		lk* result = fpm((ll*)h);
		return result;
	}

	internal unsafe static void fpo(li* h)
	{
		// fpl is called only when a facet is held, so an empty holder never reaches it.
		if (fpr(h) != null)
		{
			fpl(fpn((lj*)h), fpr(h));
		}
	}

	internal static _Facet_base** fpp(ll* h)
	{
		_Facet_base** result = (_Facet_base**)h;
		return result;
	}

	internal static _Facet_base** fpq(lj* h)
	{
		_Facet_base** result = fpp((ll*)h);
		return result;
	}

	internal unsafe static _Facet_base* fpr(li* h)
	{
		_Facet_base* result = *fpq((lj*)h);
		return result;
	}

	internal static _Facet_base** hbe(ll* h)
	{
		_Facet_base** result = (_Facet_base**)h;
		return result;
	}

	internal static _Facet_base** hbf(lj* h)
	{
		_Facet_base** result = hbe((ll*)h);
		return result;
	}

	internal unsafe static _Facet_base* fps(li* h)
	{
		_Facet_base* result;
		// The held pointer must be read before its slot is zeroed, or the caller would get null.
		// Ownership then passes to the caller, and a later fpo sees an empty slot and does
		// nothing.
		_Facet_base* result2 = fpr(h);
		*(long*)hbf((lj*)h) = 0L;
		result = result2;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool fpu(sbyte _Byte, _iobuf* _File)
	{
		int num = fputc(_Byte, _File);
		// fputc returns -1 on failure, so any other return value counts as success.
		bool result = num != -1;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fpv(sbyte* _Byte, _iobuf* _File)
	{
		// Casting through byte makes the value non-negative, so a 0xFF character is passed as 255
		// and is not mistaken for the -1 end marker.
		int num = ungetc((byte)(*_Byte), _File);
		bool result = num != -1;
		return result;
	}

	internal unsafe static int fpw(int* _Meta)
	{
		int result;
		// Any value other than the -1 marker from fqe passes through unchanged. The marker itself
		// becomes 0 because fqe()==0 is false, so 65 stays 65 and -1 becomes 0.
		if (*_Meta != fqe())
		{
			result = *_Meta;
		}
		else
		{
			bool flag = fqe() == 0;
			result = (flag ? 1 : 0);
		}
		int result2 = result;
		return result2;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fqb(sbyte* _Byte, _iobuf* _File)
	{
		bool flag;
		// _Byte is written only when fgetc succeeds, so on -1 the caller's byte keeps its old
		// value and false is returned.
		int num = fgetc(_File);
		if (num == -1)
		{
			flag = false;
		}
		else
		{
			*(sbyte*)_Byte = (sbyte)num;
			flag = true;
		}
		return flag;
	}

	internal unsafe static sbyte fqc(int* _Meta)
	{
		// Keeps only the low 8 bits, so 255 becomes -1.
		sbyte result = (sbyte)(*_Meta);
		return result;
	}

	internal unsafe static int fqd(sbyte* _Ch)
	{
		// Zero-extends through byte, the reverse of fqc: sbyte -1 becomes 255, never the -1
		// marker.
		int result = (byte)(*_Ch);
		return result;
	}

	internal unsafe static int fqe()
	{
		int result = -1;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fqf(int* _Left, int* _Right)
	{
		bool result = *_Left == *_Right;
		return result;
	}

	internal unsafe static dd* epe(dd* h, sbyte* _Ptr)
	{
		dd* result = epe(h, _Ptr, etn(eto(_Ptr)));
		return result;
	}

	internal unsafe static void fqk(qo* h)
	{
		fra((qr*)h);
	}

	internal static void VDDK_Exit()
	{
		// VixDiskLib_Exit runs only while g_init is set, and clearing the flag afterwards makes a
		// second call a no-op.
		bool flag = g_init != 0;
		if (flag)
		{
			VixDiskLib_Exit();
			g_init = 0;
		}
	}

	internal static void fqq(CVDiskMgr* h, sbyte** serverName, sbyte** username, sbyte** password, sbyte** vmxSpec, sbyte** snapSpec, sbyte** thumbPrint, int* port)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool fqv(qn* h, qn* _Right)
	{
		// Inequality of two positions, defined as the negation of fre's comparison of their node
		// pointers.
		bool result = !fre(h, _Right);
		return result;
	}

	internal static qq* fqx(qp* h)
	{
		qq* result = frd(frf(h));
		return result;
	}

	internal unsafe static qp* fqy(qr* h, qp* s)
	{
		// fqy and fqz both locate the container's head pointer slot. fqy positions s on the node
		// that slot points to, and fqz on the node stored in that node's first 8 bytes.
		qu* ptr = fri((qv*)h);
		frg(s, (qt*)(*(long*)ptr), fsl(ptr));
		qp* result = s;
		return result;
	}

	internal unsafe static qp* fqz(qr* h, qp* s)
	{
		qu* ptr = fri((qv*)h);
		frg(s, *frh(ptr), fsl(ptr));
		qp* result = s;
		return result;
	}

	internal static qq* frd(qq* _Val)
	{
		qq* result = fsn(_Val);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fre(qn* h, qn* _Right)
	{
		// Two positions are equal when the pointers in their first 8 bytes match.
		bool result = *(long*)h == *(long*)_Right;
		return result;
	}

	internal unsafe static qp* fqw(qp* h)
	{
		fro((qn*)h);
		qp* result = h;
		return result;
	}

	internal static qq* frf(qp* h)
	{
		qq* result = frp((qn*)h);
		return result;
	}

	internal unsafe static qp* frg(qp* h, qt* _Pnode, qu* _Plist)
	{
		frq((qn*)h, _Pnode, _Plist);
		return h;
	}

	internal unsafe static qt** frh(qu* h)
	{
		// Reads the head pointer, then treats the node it points to as a table of node pointers.
		// Its first slot is what fqz starts from.
		qt** result = (qt**)(*(long*)h);
		return result;
	}

	internal static qu* fri(qv* h)
	{
		qu* result = frn(frm((qx*)h));
		return result;
	}

	internal unsafe static void frj(qv* h)
	{
		// Passes the head node to frr, which hands it to fso together with the allocator view from
		// frw.
		frr((qv*)h, (qt*)(*(long*)fri((qv*)h)));
	}

	internal static qr* frl(qr* h, qw* _Parg)
	{
		frs((qv*)h, _Parg);
		return h;
	}

	internal static qy* frm(qx* h)
	{
		qy* result = (qy*)h;
		return result;
	}

	internal static qu* frn(qy* h)
	{
		qu* result = (qu*)h;
		return result;
	}

	internal unsafe static qn* fro(qn* h)
	{
		fru((qz*)h);
		qn* result = h;
		return result;
	}

	internal unsafe static qq* frp(qn* h)
	{
		// The value lives 32 bytes past the node start. With the 40-byte value that fsu deletes,
		// this gives the 72-byte node size used by fst, fsk and fsw.
		qq* result = (qq*)(*(long*)h + 32L);
		return result;
	}

	internal unsafe static qn* frq(qn* h, qt* _Pnode, qu* _Plist)
	{
		frv((qz*)h, _Pnode, _Plist);
		return h;
	}

	internal unsafe static void frr(qv* h, qt* _Pnode)
	{
		fso(frw(h), _Pnode);
	}

	internal unsafe static qz* frv(qz* h, qt* _Pnode, qu* _Plist)
	{
		*(long*)h = (long)((ulong)_Pnode);
		eph((_Iterator_base0*)h, _Plist);
		return h;
	}

	internal static ra* frw(qv* h)
	{
		ra* result = frz(frm((qx*)h));
		return result;
	}

	internal unsafe static void frx(qv* h)
	{
		*(long*)fri((qv*)h) = (long)((ulong)fse((qv*)h));
	}

	internal static ra* frz(qy* h)
	{
		ra* result = (ra*)h;
		return result;
	}

	internal unsafe static qt** fsb(qu* h)
	{
		// fsb and fsc give the slots 16 and 8 bytes into the head node, next to the slot frh reads
		// at offset 0.
		qt** result = (qt**)(*(long*)h + 16L);
		return result;
	}

	internal unsafe static qt** fsc(qu* h)
	{
		qt** result = (qt**)(*(long*)h + 8L);
		return result;
	}

	internal unsafe static qt* fsj(ra* h, ulong _Count)
	{
		// Allocates room for _Count 72-byte nodes, with the byte size computed by fst.
		qt* result = (qt*)etc(fst(_Count));
		return result;
	}

	internal unsafe static void fsk(ra* h, qt* _Ptr, ulong _Count)
	{
		// Releases _Count nodes at 72 bytes each, the same size fsj reserves.
		eua(_Ptr, _Count * 72L);
	}

	internal static qu* fsl(qu* _Val)
	{
		qu* result = _Val;
		return result;
	}

	internal unsafe static rb* fsm(qo* h, rb* s, dd* _Keyval)
	{
		// The key is first passed through epy, and the lookup result is written into s by fsx.
		fsx(h, s, epy(_Keyval));
		rb* result = s;
		return result;
	}

	internal static qq* fsn(qq* _Val)
	{
		qq* result = _Val;
		return result;
	}

	internal unsafe static qx* fsp(qx* h, _One_then_variadic_args_t __unnamed000, qw* _Val1, _Zero_then_variadic_args_t* s)
	{
		fsz(_Val1);
		// Only the container part (qy) is set up, by fta. _Val1 passes through fsz unchanged.
		fta((qy*)h, *fmu(s));
		return h;
	}

	internal unsafe static void fsq(ra* __unnamed000, qq* _Ptr)
	{
		// Flag 0 means fsu only runs the value's cleanup and never frees its 40 bytes.
		fsu(_Ptr, 0u);
	}

	internal unsafe static qt** fsr(qt** _Val)
	{
		qt** result = _Val;
		return result;
	}

	internal unsafe static void fss(ra* __unnamed000, qt** _Ptr, qt** h)
	{
		*(long*)@new(8uL, _Ptr) = *(long*)ftb(h);
	}

	internal static ulong fst(ulong _Count)
	{
		ulong result;
		// Above the threshold, _Count*72 would overflow a ulong. The result then becomes
		// ulong.MaxValue instead of a wrapped small size. Example: 3 gives 216.
		result = _Count * 72uL;
		ulong num = 256204778801521550uL;
		bool flag = num < _Count;
		if (flag)
		{
			result = ulong.MaxValue;
		}
		ulong result2 = result;
		return result2;
	}

	internal static void* fsu(qq* h, uint A_0)
	{
		fsv(h);
		// Bit 0 of A_0 decides whether the 40-byte block is freed after cleanup. With 1 it is
		// destroyed and freed, with 0 only destroyed.
		bool flag = (A_0 & 1u) != 0u;
		if (flag)
		{
			delete(h, 40uL);
		}
		void* result = h;
		return result;
	}

	internal static void fsv(qq* h)
	{
		esd((dd*)h);
	}

	internal static void fsw(ra* __unnamed000, qt* _Ptr, ulong _Count)
	{
		eua(_Ptr, _Count * 72uL);
	}

	internal static void fsy(ra* __unnamed000, qt** _Ptr)
	{
	}

	internal static qw* fsz(qw* _Arg)
	{
		qw* result = _Arg;
		return result;
	}

	internal unsafe static qy* fta(qy* h, _Zero_then_variadic_args_t A_0)
	{
		// ftd returns h untouched, so only ftc on the qu view does any setup.
		ftd((ra*)h);
		ftc((qu*)h);
		return h;
	}

	internal static qt** ftb(qt** _Arg)
	{
		qt** result = _Arg;
		return result;
	}

	internal static ra* ftd(ra* h)
	{
		return h;
	}

	internal static qw* fte(qv* h)
	{
		qw* result = fti((qx*)h);
		return result;
	}

	internal unsafe static qp* ftg(qr* h, qp* s, dd* _Keyval)
	{
		// The node found by fto for _Keyval, with the head slot as owner, becomes the position
		// stored in s.
		frg(s, fto(h, _Keyval), fsl(fri((qv*)h)));
		qp* result = s;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fth(qw* h, dd* _Left, dd* _Right)
	{
		// The comparator object h is not consulted: ordering is ftp, meaning fuv returns a
		// negative value for left before right.
		bool result = ftp(_Left, _Right);
		return result;
	}

	internal static qw* fti(qx* h)
	{
		qw* result = (qw*)h;
		return result;
	}

	internal unsafe static dd* ftj(qr* h, qq* _Val)
	{
		// The key starts the value, so a plain cast of the value gives the key.
		dd* result = ftq(_Val);
		return result;
	}

	internal unsafe static rd* ftk(rd* h, dd* s)
	{
		fts(h, eot(s));
		rd* result = h;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ftp(dd* _Left, dd* _Right)
	{
		bool result = fuv(_Left, _Right) < 0;
		return result;
	}

	internal static dd* ftq(qq* _Val)
	{
		dd* result = (dd*)_Val;
		return result;
	}

	internal static qu* hbg(qv* h)
	{
		qu* result = hbi(hbh((qx*)h));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ftr(qr* h, dd* _Left, dd* _Right)
	{
		bool result = fth(hbl((qv*)h), _Left, _Right);
		return result;
	}

	internal static qy* hbh(qx* h)
	{
		qy* result = (qy*)h;
		return result;
	}

	internal static qu* hbi(qy* h)
	{
		qu* result = (qu*)h;
		return result;
	}

	internal static qw* hbl(qv* h)
	{
		qw* result = hbm((qx*)h);
		return result;
	}

	internal static qw* hbm(qx* h)
	{
		qw* result = (qw*)h;
		return result;
	}

	internal static rd* ftt(rd* _Arg)
	{
		rd* result = _Arg;
		return result;
	}

	internal static qp* ftw(qp* _Arg)
	{
		qp* result = _Arg;
		return result;
	}

	internal static qp* ftx(qp* _Arg)
	{
		qp* result = _Arg;
		return result;
	}

	internal unsafe static qn* fty(qn* h)
	{
		fud((qz*)h);
		qn* result = h;
		return result;
	}

	internal unsafe static qn* frq(qn* h)
	{
		frv((qz*)h);
		return h;
	}

	internal unsafe static void ftz(qv* h, qt* _Pnode)
	{
		fso(frw(h), _Pnode);
	}

	internal unsafe static qz* frv(qz* h)
	{
		*(long*)h = 0L;
		return h;
	}

	internal static qq* fug(qq* _Arg)
	{
		qq* result = _Arg;
		return result;
	}

	internal unsafe static qp* fuk(qp* h)
	{
		fty((qn*)h);
		qp* result = h;
		return result;
	}

	internal unsafe static ulong ful(qr* h)
	{
		ulong result = fum(hbj((qv*)h));
		return result;
	}

	internal unsafe static ulong fum(ra* A_0)
	{
		// Same limit as the threshold in fst, the largest node count whose byte size fits a ulong.
		ulong result = 256204778801521550uL;
		return result;
	}

	internal static ra* hbj(qv* h)
	{
		ra* result = hbk(hbh((qx*)h));
		return result;
	}

	internal static ra* hbk(qy* h)
	{
		ra* result = (ra*)h;
		return result;
	}

	internal unsafe static rf* fun(rf* h, dd* _Arg)
	{
		*(long*)h = eot(_Arg);
		return h;
	}

	internal unsafe static qq* fuo(qq* h, piecewise_construct_t __unnamed000, rd* _Val1, da* _Val2)
	{
		pc pc = default(pc);
		pd pd = default(pd);
		fuq((qq*)h, _Val1, _Val2, pd, pc);
		return h;
	}

	internal static qt* fup(qr* h, qt* _Node, qq* __unnamed001)
	{
		qt* result = _Node;
		return result;
	}

	internal static rd* fur(rd* _Arg)
	{
		rd* result = _Arg;
		return result;
	}

	internal static dd* fus(rd* _Tuple)
	{
		// Reads the pointer held in the first slot of the tuple and returns it as a key pointer.
		dd* result = fut((dd*)(*(long*)_Tuple));
		return result;
	}

	internal static dd* fut(dd* _Arg)
	{
		dd* result = _Arg;
		return result;
	}

	internal unsafe static VDDK_FAILURE_FRAME* fvm(sb* h)
	{
		// Steps one 184-byte element back from the pointer in the hbn slot, giving the last stored
		// frame. The caller must first make sure fvn is false, or this points before the first
		// element.
		VDDK_FAILURE_FRAME* result = (VDDK_FAILURE_FRAME*)(*(long*)hbn((sf*)h) + 184L * -1L);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fvn(sb* h)
	{
		// Empty when the pointer slots read by fwo and fwn hold the same address.
		bool result = *(long*)fwo((sf*)h) == *(long*)fwn((sf*)h);
		return result;
	}

	internal unsafe static VDDK_FAILURE_FRAME* fvo(sb* h)
	{
		VDDK_FAILURE_FRAME* result = *hbn((sf*)h);
		return result;
	}

	internal unsafe static VDDK_FAILURE_FRAME* fvp(sb* h)
	{
		VDDK_FAILURE_FRAME* result = *hbo((sf*)h);
		return result;
	}

	internal static void fvq(sb* h)
	{
		fwq((sf*)h);
		// All frames from the first slot up to the hbn slot are destroyed, then that end is reset
		// to the start. Storage stays allocated for reuse.
		fwu(h, *hbo((sf*)h), *hbn((sf*)h));
		*(long*)hbn((sf*)h) = *(long*)hbo((sf*)h);
	}

	internal unsafe static void fvr(sb* h, VDDK_FAILURE_FRAME* _Val)
	{
		fvs(h, _Val);
	}

	internal unsafe static void fvs(sb* h, VDDK_FAILURE_FRAME* s)
	{
		// fwv reports spare room, so the frame is built in place. Otherwise fxu takes the growth
		// path at the current end.
		if (fwv(h))
		{
			fvt(h, fxr(s));
		}
		else
		{
			VDDK_FAILURE_FRAME* first = fxu(h, *hbn((sf*)h), fxr(s));
		}
	}

	internal unsafe static void fvt(sb* h, VDDK_FAILURE_FRAME* s)
	{
		// The frame is copy-constructed at the end address, and only then is the end slot advanced
		// by 184 bytes, so the new element counts only once built.
		fxt(fwp((sf*)h), fxs(*hbn((sf*)h)), fxr(s));
		fws(h, *hbn((sf*)h), *hbn((sf*)h));
		VDDK_FAILURE_FRAME* ptr = *hbn((sf*)h);
		VDDK_FAILURE_FRAME** ptr2 = hbn((sf*)h);
		*(long*)ptr2 = *(long*)ptr2 + 184L;
	}

	internal static void fvu(sb* h)
	{
		fwt(h);
	}

	internal static sb* fvv(sb* h)
	{
		fwr((sf*)h);
		return h;
	}

	internal static sbyte* fvz(dd* h)
	{
		sbyte* result = erg(haa((hm*)h));
		return result;
	}

	internal unsafe static void fwa(dd* h)
	{
		fpf(h, 0uL);
	}

	internal static sbyte* fwm(sbyte* _Val)
	{
		sbyte* result = fxx(_Val);
		return result;
	}

	internal static VDDK_FAILURE_FRAME** fwo(sf* h)
	{
		VDDK_FAILURE_FRAME** result = (VDDK_FAILURE_FRAME**)fxe(h);
		return result;
	}

	internal static VDDK_FAILURE_FRAME** hbo(sf* h)
	{
		VDDK_FAILURE_FRAME** result = (VDDK_FAILURE_FRAME**)hbs(h);
		return result;
	}

	internal unsafe static sg* fwp(sf* h)
	{
		sg* result = fxc((si*)h);
		return result;
	}

	internal static void fwq(sf* h)
	{
		etu((_Container_base0*)hbs(h));
	}

	internal unsafe static sf* fwr(sf* h)
	{
		_Zero_then_variadic_args_t _Zero_then_variadic_args_t = default(_Zero_then_variadic_args_t);
		fxy((si*)h, _Zero_then_variadic_args_t);
		return h;
	}

	internal static void fws(sb* h, VDDK_FAILURE_FRAME* A_0, VDDK_FAILURE_FRAME* A_1)
	{
	}

	internal unsafe static void fwt(sb* h)
	{
		fwq((sf*)h);
		// A null first slot means nothing was ever allocated, so there is nothing to release.
		bool flag = *(long*)hbo((sf*)h) != 0L;
		if (flag)
		{
			// Elements are destroyed before their storage is freed. fxf is read while the slots
			// still hold addresses, and the three slots are zeroed only afterwards.
			fwu(h, *hbo((sf*)h), *hbn((sf*)h));
			fxg(fwp((sf*)h), *hbo((sf*)h), fxf(h));
			*(long*)hbo((sf*)h) = 0L;
			*(long*)hbn((sf*)h) = 0L;
			*(long*)hbr((sf*)h) = 0L;
		}
	}

	internal static void fwu(sb* h, VDDK_FAILURE_FRAME* _First, VDDK_FAILURE_FRAME* _Last)
	{
		fxz(_First, _Last, fwp((sf*)h));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fwv(sb* h)
	{
		// Spare room exists when the end read through fwn has not reached the bound read through
		// fxd.
		bool result = *(long*)fxd((sf*)h) != *(long*)fwn((sf*)h);
		return result;
	}

	internal static void fwx(hm* h, dy* _Al)
	{
		fya(hac(h), _Al);
	}

	internal static sg* fxc(si* h)
	{
		sg* result = (sg*)h;
		return result;
	}

	internal static sj* fxe(sf* h)
	{
		sj* result = fxj((si*)h);
		return result;
	}

	internal static sj* hbs(sf* h)
	{
		sj* result = hbt((si*)h);
		return result;
	}

	internal unsafe static ulong fxf(sb* h)
	{
		// Frames that fit between the first slot and the fxd bound. fwt frees that many and fyf
		// grows from it. Example: a 368-byte gap gives 2.
		ulong result = (ulong)((*(long*)fxd((sf*)h) - *(long*)fwo((sf*)h)) / 184L);
		return result;
	}

	internal static void fxg(sg* h, VDDK_FAILURE_FRAME* _Ptr, ulong _Count)
	{
		// Frees _Count*184 bytes, the frame size used by fyk and fxt.
		eua(_Ptr, _Count * 184L);
	}

	internal static pr* fxh(pr* h, long _Off)
	{
		// Negates the offset, so moving back 3 adds -3 through fxk and fxl.
		pr* result = fxk(h, -_Off);
		return result;
	}

	internal static int fxi(int _Mode)
	{
		int num = 0;
		// Each clear bit 0 or bit 1 sets a flag, while bits 8 and 4 map to 8 and 16. Example: mode
		// 1 gives 2, and mode 12 gives 4|2|8|16 = 30.
		bool flag = (_Mode & 1) == 0;
		if (flag)
		{
			num |= 4;
		}
		bool flag2 = (_Mode & 2) == 0;
		if (flag2)
		{
			num |= 2;
		}
		bool flag3 = (_Mode & 8) != 0;
		if (flag3)
		{
			num |= 8;
		}
		bool flag4 = (_Mode & 4) != 0;
		if (flag4)
		{
			num |= 16;
		}
		int result = num;
		return result;
	}

	internal static sj* fxj(si* h)
	{
		sj* result = (sj*)h;
		return result;
	}

	internal static sj* hbt(si* h)
	{
		sj* result = (sj*)h;
		return result;
	}

	internal unsafe static pr* fxk(pr* h, long _Off)
	{
		fxl((pv*)h, _Off);
		pr* result = h;
		return result;
	}

	internal static pv* fxl(pv* h, long _Off)
	{
		*(long*)h = *(long*)h + _Off;
		pv* result = h;
		return result;
	}

	internal unsafe static sl* fxp(sl* h, sbyte _Ch)
	{
		fyb(h, _Ch);
		sl* result = h;
		return result;
	}

	internal static VDDK_FAILURE_FRAME* fxr(VDDK_FAILURE_FRAME* _Arg)
	{
		VDDK_FAILURE_FRAME* result = _Arg;
		return result;
	}

	internal static VDDK_FAILURE_FRAME* fxs(VDDK_FAILURE_FRAME* _Ptr)
	{
		VDDK_FAILURE_FRAME* result = _Ptr;
		return result;
	}

	internal unsafe static void fxt(sg* __unnamed000, VDDK_FAILURE_FRAME* _Ptr, VDDK_FAILURE_FRAME* h)
	{
		// A 184-byte frame is placement-constructed at _Ptr by fuz, from the frame at h.
		fuz((VDDK_FAILURE_FRAME*)@new(184uL, _Ptr), fxr(h));
	}

	internal static dd* fxv(dd* _Val)
	{
		dd* result = _Val;
		return result;
	}

	internal static sbyte** fxw(sbyte** _Left, sbyte** _Right)
	{
		sbyte** result;
		// Compared as unsigned addresses; on a tie _Left is returned.
		if ((ulong)(*(long*)_Left) < (ulong)(*(long*)_Right))
		{
			result = _Right;
		}
		else
		{
			result = _Left;
		}
		sbyte** result2 = result;
		return result2;
	}

	internal static sbyte* fxx(sbyte* _Val)
	{
		sbyte* result = _Val;
		return result;
	}

	internal unsafe static si* fxy(si* h, _Zero_then_variadic_args_t A_0)
	{
		fyl((sg*)h);
		fyc((sj*)h);
		return h;
	}

	internal static void fya(dy* _Left, dy* _Right)
	{
		ar ar = default(ar);
		fya(_Left, _Right, ar);
	}

	internal unsafe static sl* fyb(sl* h, sbyte _Ch)
	{
		*(sbyte*)h = _Ch;
		return h;
	}

	internal unsafe static ulong fyf(sb* h, ulong _Newsize)
	{
		ulong result;
		ulong num = fxf(h);
		// Written as a subtraction so that num + num/2 is only formed when it cannot pass fyi's
		// limit. Otherwise the result grows by half but never below _Newsize. Examples: 10 and 11
		// give 15, 1 and 2 give 2, 0 and 1 give 1.
		bool flag = num > fyi(h) - num / 2uL;
		if (flag)
		{
			result = _Newsize;
		}
		else
		{
			ulong num2 = num + num / 2uL;
			bool flag2 = num2 < _Newsize;
			if (flag2)
			{
				result = _Newsize;
			}
			else
			{
				result = num2;
			}
		}
		return result;
	}

	internal static VDDK_FAILURE_FRAME* fyh(sb* h, VDDK_FAILURE_FRAME* _First, VDDK_FAILURE_FRAME* _Last, VDDK_FAILURE_FRAME* _Dest)
	{
		VDDK_FAILURE_FRAME* result = fyp(_First, _Last, _Dest, fwp((sf*)h));
		return result;
	}

	internal unsafe static ulong fyj(sb* h)
	{
		// Frame count between the first slot and fwn's pointer, in 184-byte steps.
		ulong result = (ulong)((*(long*)fwn((sf*)h) - *(long*)fwo((sf*)h)) / 184L);
		return result;
	}

	internal static VDDK_FAILURE_FRAME* fyk(sg* h, ulong _Count)
	{
		// Memory for _Count frames comes from etc, with the byte size from fyr.
		VDDK_FAILURE_FRAME* result = (VDDK_FAILURE_FRAME*)etc(fyr(_Count));
		return result;
	}

	internal static sg* fyl(sg* h)
	{
		return h;
	}

	internal unsafe static ulong fym(sg* A_0)
	{
		// Matches fyr's threshold, the largest frame count whose byte size fits a ulong.
		ulong result = 100254043878856258uL;
		return result;
	}

	internal static sg* hbp(sf* h)
	{
		sg* result = hbq((si*)h);
		return result;
	}

	internal static void fyn(sb* h, VDDK_FAILURE_FRAME* _First, VDDK_FAILURE_FRAME* _Last, VDDK_FAILURE_FRAME* _Dest, ad __unnamed003)
	{
		fyp(_First, _Last, _Dest, fwp((sf*)h));
	}

	internal static sg* hbq(si* h)
	{
		sg* result = (sg*)h;
		return result;
	}

	internal static void fya(dy* A_0, dy* A_1, ar A_2)
	{
	}

	internal static long fyq(VDDK_FAILURE_FRAME** _First, VDDK_FAILURE_FRAME** _Last)
	{
		random_access_iterator_tag tag = default(random_access_iterator_tag);
		// An empty random_access_iterator_tag value selects the fyu overload.
		long result = fyu(_First, _Last, tag);
		return result;
	}

	internal static ulong fyr(ulong _Count)
	{
		ulong result;
		// Same guard as fst but for 184-byte frames: counts above the threshold become
		// ulong.MaxValue.
		result = _Count * 184uL;
		ulong num = 100254043878856258uL;
		bool flag = num < _Count;
		if (flag)
		{
			result = ulong.MaxValue;
		}
		ulong result2 = result;
		return result2;
	}
}
