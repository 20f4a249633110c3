/*
 * Low-level helpers for native vectors, strings and node-based containers, used by the disk
 * backup, restore and clone code. The vector helpers count elements by subtracting two pointers
 * and dividing by the element size. Other helpers work out how many bytes to allocate, saturating
 * when the size would overflow. Some build an element in place at a given address, and others move
 * a vector by taking over the source's three pointers. Iterator helpers store a raw pointer
 * together with its owning container, step it by one element, and compare two of them by address.
 * Node helpers reach fields at fixed offsets from a 48-byte node; many members just return their
 * argument or do nothing.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Runs fcq on the value argument, then builds the object at h through fdq and returns h so
	/// calls can be chained.
	/// </summary>
	internal unsafe static std.ol* fcr(std.ol* h, std._One_then_variadic_args_t __unnamed000, std.oe* _Val1)
	{
		fcq(_Val1);
		fdq((std.ok*)h);
		return h;
	}

	internal unsafe static std.fq* fcs(std.fq* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.gh* fct(std.gh* h, std._One_then_variadic_args_t __unnamed000, std.fq* _Val1)
	{
		fcs(_Val1);
		fbb((std.fp*)h);
		return h;
	}

	/// <summary>
	/// Counts the TASK_BACKUP_DISK_INFO elements between two iterators by passing a default
	/// random-access tag to fds.
	/// </summary>
	internal unsafe static long fcv(TASK_BACKUP_DISK_INFO** _First, TASK_BACKUP_DISK_INFO** _Last)
	{
		std.random_access_iterator_tag _UTag = default(std.random_access_iterator_tag);
		return fds(_First, _Last, _UTag);
	}

	internal unsafe static std.fs* fcw(std.fs* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.gi* fcx(std.gi* h, std._One_then_variadic_args_t __unnamed000, std.fs* _Val1)
	{
		fcw(_Val1);
		fbc((std.fr*)h);
		return h;
	}

	/// <summary>
	/// Element count for std.ee iterators, worked out in fdy.
	/// </summary>
	internal unsafe static long fcz(std.ee** _First, std.ee** _Last)
	{
		std.random_access_iterator_tag _UTag = default(std.random_access_iterator_tag);
		return fdy(_First, _Last, _UTag);
	}

	internal unsafe static void fdb(byte* source, byte* destination, std.oe* allocator, std.ad tag)
	{
	}

	internal unsafe static void fdc(TASK_RESTORE_DISK_INFO* source, TASK_RESTORE_DISK_INFO* destination, std.oh* allocator, std.ad tag)
	{
	}

	internal unsafe static void fdd(TASK_DISK_INFO* source, TASK_DISK_INFO* destination, std.oj* allocator, std.ad tag)
	{
	}

	internal unsafe static long fdg(TASK_RESTORE_DISK_INFO** _First, TASK_RESTORE_DISK_INFO** _Last)
	{
		std.random_access_iterator_tag _UTag = default(std.random_access_iterator_tag);
		return feh(_First, _Last, _UTag);
	}

	/// <summary>
	/// Byte size of _Count elements of 7912 bytes, saturated to ulong.MaxValue. The threshold is
	/// the largest count whose product still fits: 2331489392531540 × 7912 leaves 7135 below
	/// MaxValue, so one more element would overflow. The allocator then asks for an impossible size
	/// instead of a small wrapped-around one.
	/// </summary>
	internal unsafe static ulong fdh(ulong _Count)
	{
		ulong num = 7912uL * _Count;
		if (2331489392531540uL < _Count)
		{
			num = ulong.MaxValue;
		}
		return num;
	}

	internal unsafe static long fdk(TASK_DISK_INFO** _First, TASK_DISK_INFO** _Last)
	{
		std.random_access_iterator_tag _UTag = default(std.random_access_iterator_tag);
		return fep(_First, _Last, _UTag);
	}

	/// <summary>
	/// Same saturating size calculation for 7880-byte elements. 2340957369760095 × 7880 is 3015
	/// below ulong.MaxValue, so any larger count gives MaxValue.
	/// </summary>
	internal unsafe static ulong fdl(ulong _Count)
	{
		ulong num = 7880uL * _Count;
		if (2340957369760095uL < _Count)
		{
			num = ulong.MaxValue;
		}
		return num;
	}

	/// <summary>
	/// Builds the compressed allocator/data pair of an std.fa from the allocator _Al, then returns
	/// h.
	/// </summary>
	internal unsafe static std.fa* fdm(std.fa* h, std.fb* _Al)
	{
		std._One_then_variadic_args_t __unnamed = default(std._One_then_variadic_args_t);
		fev((std.gb*)h, __unnamed, feu(_Al));
		return h;
	}

	/// <summary>
	/// Copies the BACKUP_POINT_PARAM range [_First, _Last) to _Dest using the allocator taken from
	/// h through dws. Returns whatever few returns.
	/// </summary>
	internal unsafe static BACKUP_POINT_PARAM* fdn(std.eg* h, BACKUP_POINT_PARAM* _First, BACKUP_POINT_PARAM* _Last, BACKUP_POINT_PARAM* _Dest)
	{
		return few(_First, _Last, _Dest, dws((std.fa*)h));
	}

	internal unsafe static std.fc* fdo(std.fc* h, std.fd* _Al)
	{
		std._One_then_variadic_args_t __unnamed = default(std._One_then_variadic_args_t);
		fey((std.gd*)h, __unnamed, fex(_Al));
		return h;
	}

	/// <summary>
	/// Copies std.dd elements from [_First, _Last) to _Dest using h's allocator from dxa. The
	/// allocator is reached by treating h as an std.fc.
	/// </summary>
	internal unsafe static std.dd* fdp(std.eh* h, std.dd* _First, std.dd* _Last, std.dd* _Dest)
	{
		return fez(_First, _Last, _Dest, dxa((std.fc*)h));
	}

	internal unsafe static TASK_BACKUP_DISK_INFO* fdr(TASK_BACKUP_DISK_INFO* _Ptr)
	{
		return _Ptr;
	}

	/// <summary>
	/// The two iterators are read as raw addresses, and their byte difference is divided by the
	/// 96-byte element size. Example: addresses 192 bytes apart give 2. The subtraction is unsigned
	/// before the cast, so _Last must not come before _First.
	/// </summary>
	internal unsafe static long fds(TASK_BACKUP_DISK_INFO** _First, TASK_BACKUP_DISK_INFO** _Last, std.random_access_iterator_tag __unnamed002)
	{
		return (long)(*(ulong*)_Last - *(ulong*)_First) / 96L;
	}

	internal unsafe static TASK_BACKUP_DISK_INFO* fdt(TASK_BACKUP_DISK_INFO* _Src, long __unnamed001)
	{
		return _Src;
	}

	/// <summary>
	/// Writes the raw element pointer back into the iterator slot.
	/// </summary>
	internal unsafe static void fdw(TASK_BACKUP_DISK_INFO** _It, TASK_BACKUP_DISK_INFO* _UIt)
	{
		*(long*)_It = (long)_UIt;
	}

	internal unsafe static std.ee* fdx(std.ee* _Ptr)
	{
		return _Ptr;
	}

	/// <summary>
	/// Shifting right by 5 divides by the 32-byte size of std.ee. Example: 96 bytes apart gives 3
	/// elements.
	/// </summary>
	internal unsafe static long fdy(std.ee** _First, std.ee** _Last, std.random_access_iterator_tag __unnamed002)
	{
		return (long)(*(ulong*)_Last - *(ulong*)_First) >> 5;
	}

	internal unsafe static std.ee* fdz(std.ee* _Src, long __unnamed001)
	{
		return _Src;
	}

	internal unsafe static void fec(std.ee** _It, std.ee* _UIt)
	{
		*(long*)_It = (long)_UIt;
	}

	internal unsafe static TASK_RESTORE_DISK_INFO* feg(TASK_RESTORE_DISK_INFO* _Ptr)
	{
		return _Ptr;
	}

	/// <summary>
	/// Byte distance divided by 7912, the element stride used for TASK_RESTORE_DISK_INFO ranges.
	/// </summary>
	internal unsafe static long feh(TASK_RESTORE_DISK_INFO** _First, TASK_RESTORE_DISK_INFO** _Last, std.random_access_iterator_tag __unnamed002)
	{
		return (long)(*(ulong*)_Last - *(ulong*)_First) / 7912L;
	}

	internal unsafe static TASK_RESTORE_DISK_INFO* fei(TASK_RESTORE_DISK_INFO* _Src, long __unnamed001)
	{
		return _Src;
	}

	internal unsafe static std._Really_trivial_ptr_iterator_tag* fej(std._Really_trivial_ptr_iterator_tag* h, TASK_RESTORE_DISK_INFO** first, TASK_RESTORE_DISK_INFO** last)
	{
		return h;
	}

	/// <summary>
	/// All of the tag and allocator arguments are ignored. The copy is handed straight to ffk on
	/// the raw pointers.
	/// </summary>
	internal unsafe static TASK_RESTORE_DISK_INFO* fek(TASK_RESTORE_DISK_INFO* _First, TASK_RESTORE_DISK_INFO* _Last, TASK_RESTORE_DISK_INFO* _Dest, std.oh* __unnamed003, std._Really_trivial_ptr_iterator_tag __unnamed004, std.ad __unnamed005)
	{
		return ffk(_First, _Last, _Dest);
	}

	internal unsafe static void fel(TASK_RESTORE_DISK_INFO** _It, TASK_RESTORE_DISK_INFO* _UIt)
	{
		*(long*)_It = (long)_UIt;
	}

	internal unsafe static TASK_DISK_INFO* feo(TASK_DISK_INFO* _Ptr)
	{
		return _Ptr;
	}

	/// <summary>
	/// Byte distance divided by 7880, the stride for TASK_DISK_INFO ranges.
	/// </summary>
	internal unsafe static long fep(TASK_DISK_INFO** _First, TASK_DISK_INFO** _Last, std.random_access_iterator_tag __unnamed002)
	{
		return (long)(*(ulong*)_Last - *(ulong*)_First) / 7880L;
	}

	internal unsafe static TASK_DISK_INFO* feq(TASK_DISK_INFO* _Src, long __unnamed001)
	{
		return _Src;
	}

	internal unsafe static std._Really_trivial_ptr_iterator_tag* fer(std._Really_trivial_ptr_iterator_tag* h, TASK_DISK_INFO** first, TASK_DISK_INFO** last)
	{
		return h;
	}

	/// <summary>
	/// Ignores the allocator and tags and forwards the plain pointer copy to ffm.
	/// </summary>
	internal unsafe static TASK_DISK_INFO* fes(TASK_DISK_INFO* _First, TASK_DISK_INFO* _Last, TASK_DISK_INFO* _Dest, std.oj* __unnamed003, std._Really_trivial_ptr_iterator_tag __unnamed004, std.ad __unnamed005)
	{
		return ffm(_First, _Last, _Dest);
	}

	internal unsafe static void fet(TASK_DISK_INFO** _It, TASK_DISK_INFO* _UIt)
	{
		*(long*)_It = (long)_UIt;
	}

	internal unsafe static std.fb* feu(std.fb* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Builds the pair at h through egq after passing the allocator through feu, and returns h.
	/// </summary>
	internal unsafe static std.gb* fev(std.gb* h, std._One_then_variadic_args_t __unnamed000, std.fb* _Val1)
	{
		feu(_Val1);
		egq((std.gc*)h);
		return h;
	}

	internal unsafe static std.fd* fex(std.fd* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.gd* fey(std.gd* h, std._One_then_variadic_args_t __unnamed000, std.fd* _Val1)
	{
		fex(_Val1);
		egz((std.ge*)h);
		return h;
	}

	internal unsafe static TASK_BACKUP_DISK_INFO* ffg(TASK_BACKUP_DISK_INFO* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std._Really_trivial_ptr_iterator_tag* ffn(std._Really_trivial_ptr_iterator_tag* h, BACKUP_POINT_PARAM** first, BACKUP_POINT_PARAM** last)
	{
		return h;
	}

	/// <summary>
	/// Copies the BACKUP_POINT_PARAM range with eoi; the remaining arguments only pick this
	/// overload.
	/// </summary>
	internal unsafe static BACKUP_POINT_PARAM* ffo(BACKUP_POINT_PARAM* _First, BACKUP_POINT_PARAM* _Last, BACKUP_POINT_PARAM* _Dest, std.fb* __unnamed003, std._Really_trivial_ptr_iterator_tag __unnamed004, std.ad __unnamed005)
	{
		return eoi(_First, _Last, _Dest);
	}

	internal unsafe static TASK_BACKUP_DISK_INFO* ffr(TASK_BACKUP_DISK_INFO* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Runs placement new for 96 bytes at _Ptr, so no memory is allocated. ewr then constructs the
	/// element there from h.
	/// </summary>
	internal unsafe static void ffs(std.fq* __unnamed000, TASK_BACKUP_DISK_INFO* _Ptr, TASK_BACKUP_DISK_INFO* h)
	{
		ewr((TASK_BACKUP_DISK_INFO*)@new(96uL, (void*)_Ptr), ffr(h));
	}

	internal unsafe static std.ee* fft(std.ee* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Constructs a 32-byte std.ee in place at _Ptr with dtw, copying from h.
	/// </summary>
	internal unsafe static void ffu(std.fs* __unnamed000, std.ee* _Ptr, std.ee* h)
	{
		dtw((std.ee*)@new(32uL, (void*)_Ptr), fft(h));
	}

	internal unsafe static TASK_BACKUP_DISK_INFO* ffv(TASK_BACKUP_DISK_INFO* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Same placement construction as ffs, but through hat instead of ewr.
	/// </summary>
	internal unsafe static void ffw(std.fq* __unnamed000, TASK_BACKUP_DISK_INFO* _Ptr, TASK_BACKUP_DISK_INFO* h)
	{
		hat((TASK_BACKUP_DISK_INFO*)@new(96uL, (void*)_Ptr), ffv(h));
	}

	internal unsafe static std.ee* ffx(std.ee* _Arg)
	{
		return _Arg;
	}

	internal unsafe static void ffy(std.fs* __unnamed000, std.ee* _Ptr, std.ee* h)
	{
		gwl((std.ee*)@new(32uL, (void*)_Ptr), ffx(h));
	}

	/// <summary>
	/// Moves a vector by stealing its storage. Whatever the first call does with the containers
	/// runs first. Then h takes _Right's three pointers, which give the start, end of data and end
	/// of capacity. _Right's pointers must be zeroed after copying them, or both vectors would own
	/// and later free the same buffer.
	/// </summary>
	internal unsafe static void fga(std.eg* h, std.eg* _Right, std.ad __unnamed001)
	{
		dwt((std.fa*)h, (std.fa*)_Right);
		*(long*)gxm((std.fa*)h) = *(long*)gxm((std.fa*)_Right);
		*(long*)gxl((std.fa*)h) = *(long*)gxl((std.fa*)_Right);
		*(long*)dwp((std.fa*)h) = *(long*)dwp((std.fa*)_Right);
		*(long*)gxm((std.fa*)_Right) = 0L;
		*(long*)gxl((std.fa*)_Right) = 0L;
		*(long*)dwp((std.fa*)_Right) = 0L;
	}

	/// <summary>
	/// Same steal-and-zero move for the std.fc-based vector. fgc runs on the container bases first,
	/// then the pointers are moved.
	/// </summary>
	internal unsafe static void fgb(std.eh* h, std.eh* _Right, std.ad __unnamed001)
	{
		fgc((std.fc*)h, (std.fc*)_Right);
		*(long*)gxp((std.fc*)h) = *(long*)gxp((std.fc*)_Right);
		*(long*)gxo((std.fc*)h) = *(long*)gxo((std.fc*)_Right);
		*(long*)gyy((std.fc*)h) = *(long*)gyy((std.fc*)_Right);
		*(long*)gxp((std.fc*)_Right) = 0L;
		*(long*)gxo((std.fc*)_Right) = 0L;
		*(long*)gyy((std.fc*)_Right) = 0L;
	}

	internal unsafe static void fgc(std.fc* h, std.fc* _Right)
	{
		epl((std._Container_base0*)gyz(h), (std._Container_base0*)gyz(_Right));
	}

	internal unsafe static std.dd* fgd(std.dd* _Arg)
	{
		return _Arg;
	}

	internal unsafe static void fge(std.fd* __unnamed000, std.dd* _Ptr, std.dd* h)
	{
		// Placement-constructs a 32-byte std.dd at _Ptr from h.
		dxs((std.dd*)@new(32uL, (void*)_Ptr), fgd(h));
	}

	internal unsafe static std.fb* fgf(std.fb* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.eg* fgg(std.eg* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.fd* fgh(std.fd* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.eh* fgi(std.eh* _Arg)
	{
		return _Arg;
	}

	internal unsafe static sbyte* strrchr(sbyte* _String, int _Ch)
	{
		return haw(_String, _Ch);
	}

	internal unsafe static std.dd* fgk(std.dd* h, std.dd* _Right)
	{
		return epe(h, _Right);
	}

	internal unsafe static int CreateDirectory(char* lpPathName, _SECURITY_ATTRIBUTES* lpSecurityAttributes)
	{
		return CreateDirectoryW(lpPathName, lpSecurityAttributes);
	}

	internal unsafe static std.da* dnr(std.da* h)
	{
		return h;
	}

	internal unsafe static void fhe(std.pg* h)
	{
		fhk((std.ph*)h);
	}

	/// <summary>
	/// Clones a virtual disk from the source connection and path to the destination through
	/// VixDiskLib_Clone. The three middle arguments are passed as zero. The library's error code is
	/// narrowed to int.
	/// </summary>
	internal unsafe static int fhh(CVDisk* h, VixDiskLibConnectParam* dstConn, sbyte* dstPath, VixDiskLibConnectParam* srcConn, sbyte* srcPath, sbyte overwrite)
	{
		return (int)VixDiskLib_Clone(dstConn, dstPath, srcConn, srcPath, 0L, 0L, 0L, overwrite);
	}

	/// <summary>
	/// Reads the pointer stored in the slot that gxo returns for this vector.
	/// </summary>
	internal unsafe static std.dd* fhn(std.eh* h)
	{
		return (std.dd*)(*(long*)gxo((std.fc*)h));
	}

	internal unsafe static std.dd* fho(std.eh* h)
	{
		return (std.dd*)(*(long*)gxp((std.fc*)h));
	}

	/// <summary>
	/// Inequality is the negation of fja's address comparison.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fhp(std.ov* h, std.ov* _Right)
	{
		return !fja(h, _Right);
	}

	/// <summary>
	/// Dereferences the iterator by returning the VixDiskLibBlock pointer it holds.
	/// </summary>
	internal unsafe static VixDiskLibBlock* fhr(std.pi* h)
	{
		return fhs(fjb((std.ov*)h));
	}

	internal unsafe static VixDiskLibBlock* fhs(VixDiskLibBlock* _Ptr)
	{
		return _Ptr;
	}

	internal unsafe static std.pi* fht(std.pi* h)
	{
		fjc((std.ov*)h);
		return h;
	}

	/// <summary>
	/// Builds in s an iterator at the pointer in h's gxr slot, linked to h's container base.
	/// </summary>
	internal unsafe static std.pi* fhu(std.dr* h, std.pi* s)
	{
		fht(s, (VixDiskLibBlock*)(*(long*)gxr((std.fe*)h)), (std._Container_base0*)flo(gzc((std.fe*)h)));
		return s;
	}

	/// <summary>
	/// Like fhu but starts from the gxs slot, so the two give the two ends of the same vector.
	/// </summary>
	internal unsafe static std.pi* fhv(std.dr* h, std.pi* s)
	{
		fht(s, (VixDiskLibBlock*)(*(long*)gxs((std.fe*)h)), (std._Container_base0*)flo(gzc((std.fe*)h)));
		return s;
	}

	internal unsafe static std.dd* fgk(std.dd* h, sbyte* _Ptr)
	{
		return epe(h, _Ptr);
	}

	internal unsafe static void fif(std.pj* h, std.locale* _Loc)
	{
		fjk(h, fls(_Loc));
	}

	internal unsafe static std.pl* fiw(std.pk* h)
	{
		return fjs(fjt(h));
	}

	internal unsafe static void fix(std.pm* h)
	{
		fjv(h, (std.pq*)(*(long*)fju(h)));
	}

	internal unsafe static std.ph* fiz(std.ph* h, std.pn* _Parg)
	{
		fjw((std.pm*)h, _Parg);
		return h;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fja(std.ov* h, std.ov* _Right)
	{
		fka(h, _Right);
		return *(long*)h == *(long*)_Right;
	}

	internal unsafe static VixDiskLibBlock* fjb(std.ov* h)
	{
		return (VixDiskLibBlock*)(*(long*)h);
	}

	/// <summary>
	/// Nulls the iterator's pointer.
	/// </summary>
	internal unsafe static std.ov* fjc(std.ov* h)
	{
		*(long*)h = 0L;
		return h;
	}

	internal unsafe static std.pi* fhq(std.pi* h)
	{
		fkb((std.ov*)h);
		return h;
	}

	internal unsafe static std.pi* fht(std.pi* h, VixDiskLibBlock* _Parg, std._Container_base0* _Pvector)
	{
		fjc((std.ov*)h, _Parg, _Pvector);
		return h;
	}

	internal unsafe static std.ff* fjd(std.ff* h, std.ff* _Al)
	{
		return h;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fje(std.dr* h, ulong _Newcapacity)
	{
		*(long*)gxs((std.fe*)h) = 0L;
		*(long*)gxr((std.fe*)h) = 0L;
		*(long*)gzb((std.fe*)h) = 0L;
		if (_Newcapacity == 0L)
		{
			return false;
		}
		if (_Newcapacity > eho(h))
		{
			ehj();
		}
		*(long*)gxs((std.fe*)h) = (long)ehp(dxh((std.fe*)h), _Newcapacity);
		*(long*)gxr((std.fe*)h) = *(long*)gxs((std.fe*)h);
		*(long*)gzb((std.fe*)h) = *(long*)gxs((std.fe*)h) + (long)_Newcapacity * 16L;
		return true;
	}

	internal unsafe static sbyte* fjf(std.dd* h)
	{
		return erg(haa((std.hm*)h));
	}

	internal unsafe static std.pl* fjs(std.pl* _Val)
	{
		return flu(_Val);
	}

	internal unsafe static std.pl* fjt(std.pk* h)
	{
		return fkl((std.pb*)h);
	}

	internal unsafe static std.pp* fju(std.pm* h)
	{
		return fkh(fkg((std.ps*)h));
	}

	internal unsafe static void fjv(std.pm* h, std.pq* _Pnode)
	{
		flv(fko(h), _Pnode);
	}

	/// <summary>
	/// Makes an iterator in s at the node held in the container's head slot, linked to that
	/// container.
	/// </summary>
	internal unsafe static std.pk* fjy(std.ph* h, std.pk* s)
	{
		std.pp* ptr = fju((std.pm*)h);
		fkm(s, (std.pq*)(*(long*)ptr), flx(ptr));
		return s;
	}

	/// <summary>
	/// Makes an iterator at the node whose address is stored in the first word of the head node.
	/// </summary>
	internal unsafe static std.pk* fjz(std.ph* h, std.pk* s)
	{
		std.pp* ptr = fju((std.pm*)h);
		fkm(s, (std.pq*)(*(long*)fkn(ptr)), flx(ptr));
		return s;
	}

	internal unsafe static void fka(std.ov* h, std.ov* _Right)
	{
	}

	/// <summary>
	/// Advances the iterator one 16-byte VixDiskLibBlock.
	/// </summary>
	internal unsafe static std.ov* fkb(std.ov* h)
	{
		*(long*)h += 16L;
		return h;
	}

	/// <summary>
	/// Stores the element pointer, then registers the iterator with its owning container through
	/// eph.
	/// </summary>
	internal unsafe static std.ov* fjc(std.ov* h, VixDiskLibBlock* _Parg, std._Container_base0* _Pvector)
	{
		*(long*)h = (long)_Parg;
		eph((std._Iterator_base0*)h, (void*)_Pvector);
		return h;
	}

	internal unsafe static sbyte* fkc(std.pr* h)
	{
		return fkr((std.pv*)h);
	}

	/// <summary>
	/// Builds a string iterator at the start of h's character buffer, tied to that string's
	/// storage.
	/// </summary>
	internal unsafe static std.pr* fkd(std.dd* h, std.pr* s)
	{
		std.gn* ptr = epv(esr((std.hm*)h));
		fks(s, fly(gzv(ptr)), (std._Container_base0*)ptr);
		return s;
	}

	internal unsafe static std.pt* fkg(std.ps* h)
	{
		return (std.pt*)h;
	}

	internal unsafe static std.pp* fkh(std.pt* h)
	{
		return (std.pp*)h;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fki(std.pb* h, std.pb* _Right)
	{
		return !fkj(h, _Right);
	}

	/// <summary>
	/// Two iterators are equal when they point at the same node.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fkj(std.pb* h, std.pb* _Right)
	{
		return *(long*)h == *(long*)_Right;
	}

	/// <summary>
	/// A node's stored value starts 32 bytes into the node.
	/// </summary>
	internal unsafe static std.pl* fkl(std.pb* h)
	{
		return (std.pl*)(*(long*)h + 32L);
	}

	internal unsafe static std.pk* fkm(std.pk* h, std.pq* _Pnode, std.pp* _Plist)
	{
		fku((std.pb*)h, _Pnode, _Plist);
		return h;
	}

	/// <summary>
	/// The first word of the head node holds a node pointer, and that pointer is returned.
	/// </summary>
	internal unsafe static std.pq** fkn(std.pp* h)
	{
		return (std.pq**)(*(long*)h);
	}

	internal unsafe static std.pu* fko(std.pm* h)
	{
		return fkt(fkg((std.ps*)h));
	}

	/// <summary>
	/// Stores into the head slot the node that fky returns.
	/// </summary>
	internal unsafe static void fkp(std.pm* h)
	{
		*(long*)fju(h) = (long)fky(h);
	}

	internal unsafe static sbyte* fkr(std.pv* h)
	{
		return (sbyte*)(*(long*)h);
	}

	internal unsafe static std.pr* fks(std.pr* h, sbyte* _Parg, std._Container_base0* _Pstring)
	{
		fla((std.pv*)h, _Parg, _Pstring);
		return h;
	}

	internal unsafe static std.pu* fkt(std.pt* h)
	{
		return (std.pu*)h;
	}

	internal unsafe static std.pb* fkk(std.pb* h)
	{
		flb((std.pw*)h);
		return h;
	}

	internal unsafe static std.pb* fku(std.pb* h, std.pq* _Pnode, std.pp* _Plist)
	{
		flc((std.pw*)h, _Pnode, _Plist);
		return h;
	}

	/// <summary>
	/// Pointer to the word 16 bytes into the head node.
	/// </summary>
	internal unsafe static std.pq** fkw(std.pp* h)
	{
		return (std.pq**)(*(long*)h + 16L);
	}

	/// <summary>
	/// Pointer to the word 8 bytes into the head node.
	/// </summary>
	internal unsafe static std.pq** fkx(std.pp* h)
	{
		return (std.pq**)(*(long*)h + 8L);
	}

	internal unsafe static std.pv* fla(std.pv* h, sbyte* _Parg, std._Container_base0* _Pstring)
	{
		*(long*)h = (long)_Parg;
		eph((std._Iterator_base0*)h, (void*)_Pstring);
		return h;
	}

	/// <summary>
	/// Sets the node pointer, then attaches the iterator to its list through eph.
	/// </summary>
	internal unsafe static std.pw* flc(std.pw* h, std.pq* _Pnode, std.pp* _Plist)
	{
		*(long*)h = (long)_Pnode;
		eph((std._Iterator_base0*)h, (void*)_Plist);
		return h;
	}

	/// <summary>
	/// Allocates _Count 48-byte nodes, taking the saturated byte count from fmd.
	/// </summary>
	internal unsafe static std.pq* flh(std.pu* h, ulong _Count)
	{
		return (std.pq*)etc(fmd(_Count));
	}

	/// <summary>
	/// Frees _Count nodes at 48 bytes each, which must match the size used when they were
	/// allocated.
	/// </summary>
	internal unsafe static void fli(std.pu* h, std.pq* _Ptr, ulong _Count)
	{
		eua(_Ptr, _Count * 48uL);
	}

	/// <summary>
	/// Writes the string to the stream using its character pointer from fjf and its length from
	/// fpx.
	/// </summary>
	internal unsafe static std.km* flk(std.km* _Ostr, std.dd* _Str)
	{
		return fml(_Ostr, fjf(_Str), fpx(_Str));
	}

	internal unsafe static sbyte** flm(sbyte** _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.px* fln(std.pg* h, std.px* s, sbyte** _Keyval)
	{
		fmm(h, s, flm(_Keyval));
		return s;
	}

	internal unsafe static std.gg* flo(std.gg* _Val)
	{
		return _Val;
	}

	internal unsafe static std.fe* flq(std.fe* h, std.ff* _Al)
	{
		std._One_then_variadic_args_t __unnamed = default(std._One_then_variadic_args_t);
		fmp((std.gf*)h, __unnamed, fmo(_Al));
		return h;
	}

	internal unsafe static VixDiskLibBlock* flr(std.dr* h, VixDiskLibBlock* _First, VixDiskLibBlock* _Last, VixDiskLibBlock* _Dest)
	{
		return fmq(_First, _Last, _Dest, dxh((std.fe*)h));
	}

	internal unsafe static std.kb* flt(std.kb* _Val)
	{
		return _Val;
	}

	internal unsafe static std.pl* flu(std.pl* _Val)
	{
		return _Val;
	}

	internal unsafe static std.ps* flw(std.ps* h, std._One_then_variadic_args_t __unnamed000, std.pn* _Val1, std._Zero_then_variadic_args_t* _Val2)
	{
		fms(_Val1);
		fmv((std.pt*)h, *fmu(_Val2));
		return h;
	}

	internal unsafe static std.pp* flx(std.pp* _Val)
	{
		return _Val;
	}

	internal unsafe static sbyte* fly(sbyte* _Ptr)
	{
		return _Ptr;
	}

	internal unsafe static void flz(std.pu* __unnamed000, std.pl* _Ptr)
	{
	}

	internal unsafe static std.pq** fmb(std.pq** _Val)
	{
		return _Val;
	}

	/// <summary>
	/// Placement-constructs an 8-byte node pointer at _Ptr, copying the pointer held in h.
	/// </summary>
	internal unsafe static void fmc(std.pu* __unnamed000, std.pq** _Ptr, std.pq** h)
	{
		*(long*)@new(8uL, (void*)_Ptr) = *(long*)fmx(h);
	}

	/// <summary>
	/// Saturating byte count for 48-byte nodes. 384307168202282325 × 48 is 15 below ulong.MaxValue.
	/// </summary>
	internal static ulong fmd(ulong _Count)
	{
		ulong num = 48uL * _Count;
		if (384307168202282325uL < _Count)
		{
			num = ulong.MaxValue;
		}
		return num;
	}

	internal unsafe static void fme(std.pu* __unnamed000, std.pq* _Ptr, ulong _Count)
	{
		eua(_Ptr, _Count * 48uL);
	}

	internal unsafe static std.kn* fmk(std.kn* _Arg)
	{
		return _Arg;
	}

	internal unsafe static VixDiskLibBlock* fmn(VixDiskLibBlock* _First, VixDiskLibBlock* _Last, VixDiskLibBlock* _Dest, std._Trivially_copyable_ptr_iterator_tag __unnamed003)
	{
		return eok(_First, _Last, _Dest);
	}

	internal unsafe static std.ff* fmo(std.ff* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.gf* fmp(std.gf* h, std._One_then_variadic_args_t __unnamed000, std.ff* _Val1)
	{
		fmo(_Val1);
		ehi((std.gg*)h);
		return h;
	}

	internal unsafe static void fmr(std.pu* __unnamed000, std.pq** _Ptr)
	{
	}

	internal unsafe static std.pn* fms(std.pn* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std._Zero_then_variadic_args_t* fmu(std._Zero_then_variadic_args_t* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Sets up the allocator part, then initializes the container body with fmz.
	/// </summary>
	internal unsafe static std.pt* fmv(std.pt* h, std._Zero_then_variadic_args_t _Val2)
	{
		fna((std.pu*)h);
		fmz((std.pp*)h);
		return h;
	}

	internal unsafe static sbyte* fmw(sbyte* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.pq** fmx(std.pq** _Arg)
	{
		return _Arg;
	}

	internal unsafe static void fmy(std.kn.sentry* h)
	{
		fnh((std.kn._Sentry_base*)h);
	}

	internal unsafe static std.pu* fna(std.pu* h)
	{
		return h;
	}

	internal unsafe static std.pn* fnb(std.pm* h)
	{
		return fni((std.ps*)h);
	}

	internal unsafe static std.pk* fnd(std.ph* h, std.pk* s, sbyte** _Keyval)
	{
		fkm(s, fnt(h, _Keyval), flx(fju((std.pm*)h)));
		return s;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool fne(std.pn* h, sbyte** _Left, sbyte** _Right)
	{
		return *(ulong*)_Left < *(ulong*)_Right;
	}

	/// <summary>
	/// Calls epg on the string's storage, then fpf, both with the same offset _Off.
	/// </summary>
	internal unsafe static std.dd* fjh(std.dd* h, ulong _Off)
	{
		std.gn* ptr = esr((std.hm*)h);
		epg(ptr, _Off);
		fpf(h, _Off);
		return h;
	}

	internal unsafe static std.dd* fgk(std.dd* h, sbyte _Ch)
	{
		fqa(h, _Ch);
		return h;
	}

	internal unsafe static std.pn* fni(std.ps* h)
	{
		return (std.pn*)h;
	}

	/// <summary>
	/// The node value is read directly as the sbyte* key it starts with.
	/// </summary>
	internal unsafe static sbyte** fnj(std.ph* h, std.pl* _Val)
	{
		return fnu(_Val);
	}

	internal unsafe static sbyte** fnl(sbyte** _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.pz* fnm(std.pz* h, sbyte** _Keyval)
	{
		fnw(h, fnl(_Keyval));
		return h;
	}

	internal unsafe static std.da* fnn(std.da* h)
	{
		dnr(h);
		return h;
	}

	internal unsafe static std._Really_trivial_ptr_iterator_tag* fnr(std._Really_trivial_ptr_iterator_tag* h, VixDiskLibBlock** first, VixDiskLibBlock** last)
	{
		return h;
	}

	/// <summary>
	/// Same raw copy as fmn; the allocator and tags are not used.
	/// </summary>
	internal unsafe static VixDiskLibBlock* fns(VixDiskLibBlock* _First, VixDiskLibBlock* _Last, VixDiskLibBlock* _Dest, std.ff* __unnamed003, std._Really_trivial_ptr_iterator_tag __unnamed004, std.ad __unnamed005)
	{
		return eok(_First, _Last, _Dest);
	}

	internal unsafe static sbyte** fnu(std.pl* _Val)
	{
		return (sbyte**)_Val;
	}
}
