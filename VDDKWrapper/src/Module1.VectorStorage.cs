internal unsafe partial class Module1
{
    /// <summary>
    /// Resets the three slots reached through gwq, gwp and gxw to zero, then fills them from a
    /// fresh block of _Newcapacity 8-byte entries. A zero capacity returns false with all three
    /// slots left at zero. A capacity above ead(h) first runs eaa(). Otherwise eae allocates, the
    /// gwp slot starts equal to the block start, and the gxw slot is set 8 bytes per entry past it.
    /// For example, a capacity of 4 with a block at 0x1000 gives 0x1000, 0x1000 and 0x1020.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dwa(std.dn* h, ulong _Newcapacity)
    {
        *(long*)gwq((std.em*)h) = 0;
        *(long*)gwp((std.em*)h) = 0;
        *(long*)gxw((std.em*)h) = 0L;
        // The slots are zeroed before this branch, so the false path leaves them empty rather than
        // holding earlier values.
        bool s;
        if (_Newcapacity == 0uL)
        {
            s = false;
        }
        else
        {
            if (_Newcapacity > ead(h))
            {
                eaa();
            }

            *(long*)gwq((std.em*)h) = (long)eae(gwr((std.em*)h), _Newcapacity);
            *(long*)gwp((std.em*)h) = *(long*)gwq((std.em*)h);
            *(long*)gxw((std.em*)h) = *(long*)gwq((std.em*)h) + (long)_Newcapacity * 8L;
            s = true;
        }

        return s;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dwb(std.dn* h)
    {
        // True when the slot read through dxy differs from the slot read through duh. No other
        // state is touched.
        bool s = *(long*)dxy((std.em*)h) != *(long*)duh((std.em*)h);
        return s;
    }

    /// <summary>
    /// Takes a range of entries and does nothing, so calling it leaves every pointed-to entry
    /// unchanged.
    /// </summary>
    internal static void dwc(std.dm* h, _tag_VMBACKUP_DISK_INFO** A_0, _tag_VMBACKUP_DISK_INFO** A_1)
    {
    }

    /// <summary>
    /// Tears down the block whose start is held in the gwt slot, and skips the work when that slot
    /// is zero. Because the three slots are zeroed at the end, a second call finds zero and returns
    /// without freeing again.
    /// </summary>
    internal static void dwd(std.dm* h)
    {
        // dye passes h itself to etu, since gya and gze only reinterpret the pointer.
        dye((std.ep*)h);
        if (*(long*)gwt((std.ep*)h) != 0)
        {
            // The range is handed to eah (and through it to efe) before the block is released, so
            // this step still sees valid memory.
            eah(h, (_tag_VMBACKUP_DISK_INFO**)*(long*)gwt((std.ep*)h), (_tag_VMBACKUP_DISK_INFO**)*(long*)gws((std.ep*)h));
            // The count from eai is taken while the slots still hold their values. It is (dyc slot
            // minus dun slot) shifted right by 3, and eal then hands count times 8 bytes to eua.
            eal(gwu((std.ep*)h), (_tag_VMBACKUP_DISK_INFO**)*(long*)gwt((std.ep*)h), eai(h));
            *(long*)gwt((std.ep*)h) = 0;
            *(long*)gws((std.ep*)h) = 0;
            *(long*)gxz((std.ep*)h) = 0L;
        }
    }

    /// <summary>
    /// Mirrors dwa for the gwt, gws and gxz slots. Zero capacity returns false with the slots
    /// zeroed, a capacity above eaj(h) runs eag() first, and otherwise eak allocates and the end
    /// slot lands 8 bytes per entry after the start.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dwe(std.dm* h, ulong _Newcapacity)
    {
        *(long*)gwt((std.ep*)h) = 0;
        *(long*)gws((std.ep*)h) = 0;
        *(long*)gxz((std.ep*)h) = 0L;
        bool s;
        if (_Newcapacity == 0uL)
        {
            s = false;
        }
        else
        {
            if (_Newcapacity > eaj(h))
            {
                eag();
            }

            *(long*)gwt((std.ep*)h) = (long)eak(gwu((std.ep*)h), _Newcapacity);
            *(long*)gws((std.ep*)h) = *(long*)gwt((std.ep*)h);
            *(long*)gxz((std.ep*)h) = *(long*)gwt((std.ep*)h) + (long)_Newcapacity * 8L;
            s = true;
        }

        return s;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dwf(std.dm* h)
    {
        // True when the dyc slot and the dum slot hold different values.
        bool s = *(long*)dyc((std.ep*)h) != *(long*)dum((std.ep*)h);
        return s;
    }

    /// <summary>
    /// Same teardown pattern as dwd, for 96-byte entries. etu runs on h, the range is processed by
    /// eam, the block is freed with a count from ean, and then the gww, gwv and dyf slots are
    /// zeroed.
    /// </summary>
    internal static void dwg(std.dl* h)
    {
        dyi((std.eq*)h);
        if (*(long*)gww((std.eq*)h) != 0)
        {
            eam(h, (TASK_BACKUP_DISK_INFO*)*(long*)gww((std.eq*)h), (TASK_BACKUP_DISK_INFO*)*(long*)gwv((std.eq*)h));
            // ean divides the byte span by 96. For example, a span of 288 bytes gives 3 entries,
            // and eao then passes 3 times 96 bytes to eua.
            eao(dyh((std.eq*)h), (TASK_BACKUP_DISK_INFO*)*(long*)gww((std.eq*)h), ean(h));
            *(long*)gww((std.eq*)h) = 0;
            *(long*)gwv((std.eq*)h) = 0;
            *(long*)dyf((std.eq*)h) = 0L;
        }
    }

    /// <summary>
    /// Same teardown pattern again, for 32-byte entries, using the gwy, gwx and dyj slots.
    /// </summary>
    internal static void dwh(std.dj* h)
    {
        dym((std.er*)h);
        if (*(long*)gwy((std.er*)h) != 0)
        {
            eap(h, (std.ee*)*(long*)gwy((std.er*)h), (std.ee*)*(long*)gwx((std.er*)h));
            // eaq shifts the byte span right by 5, which divides it by 32. A span of 0x80 bytes
            // gives 4 entries and 128 bytes freed.
            ear(dyl((std.er*)h), (std.ee*)*(long*)gwy((std.er*)h), eaq(h));
            *(long*)gwy((std.er*)h) = 0;
            *(long*)gwx((std.er*)h) = 0;
            *(long*)dyj((std.er*)h) = 0L;
        }
    }

    /// <summary>
    /// eat has an empty body, so the result depends only on whether the first 8 bytes of both
    /// operands hold the same pointer.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dwi(std.ef* h, std.ef* _Right)
    {
        eat(h, _Right);
        bool s = *(long*)h == *(long*)_Right;
        return s;
    }

    /// <summary>
    /// Reads the first 8 bytes of h as the element pointer. dwk does the same thing.
    /// </summary>
    internal static TASK_DISK_INFO* dwj(std.ef* h)
    {
        TASK_DISK_INFO* s = (TASK_DISK_INFO*)*(long*)h;
        return s;
    }

    internal static TASK_DISK_INFO* dwk(std.ef* h)
    {
        TASK_DISK_INFO* s = (TASK_DISK_INFO*)*(long*)h;
        return s;
    }

    /// <summary>
    /// eau adds a fixed 7880 to the stored pointer value in place, and h itself is returned so
    /// calls can be chained.
    /// </summary>
    internal static std.dg* dsm(std.dg* h)
    {
        eau((std.ef*)h);
        std.dg* s = h;
        return s;
    }

    /// <summary>
    /// Stores _Parg as the pointer and lets eph record the container, then returns h.
    /// </summary>
    internal static std.dg* dwl(std.dg* h, TASK_DISK_INFO* _Parg, std._Container_base0* _Pvector)
    {
        eav((std.ef*)h, _Parg, _Pvector);
        return h;
    }

    /// <summary>
    /// dwn and gxi both end in a plain reinterpretation of h, so they return the same address and
    /// differ only in the call path.
    /// </summary>
    internal static TASK_DISK_INFO** dwn(std.ey* h)
    {
        TASK_DISK_INFO** s = (TASK_DISK_INFO**)gxj(h);
        return s;
    }

    internal static TASK_DISK_INFO** gxi(std.ey* h)
    {
        TASK_DISK_INFO** s = (TASK_DISK_INFO**)dwo(h);
        return s;
    }

    internal static std.ez* dwo(std.ey* h)
    {
        std.ez* s = eas((std.ga*)h);
        return s;
    }

    /// <summary>
    /// Like the pair above, dwr and gxm each reach h through casts alone, so the returned pointer
    /// is h's own first slot.
    /// </summary>
    internal static BACKUP_POINT_PARAM** dwr(std.fa* h)
    {
        BACKUP_POINT_PARAM** s = (BACKUP_POINT_PARAM**)eax(h);
        return s;
    }

    internal static BACKUP_POINT_PARAM** gxm(std.fa* h)
    {
        BACKUP_POINT_PARAM** s = (BACKUP_POINT_PARAM**)gyw(h);
        return s;
    }

    internal static std.fb* dws(std.fa* h)
    {
        std.fb* s = eaw((std.gb*)h);
        return s;
    }

    /// <summary>
    /// epl receives both operands unchanged, because gyw applies no offset.
    /// </summary>
    internal static void dwt(std.fa* h, std.fa* _Right)
    {
        epl((std._Container_base0*)gyw(h), (std._Container_base0*)gyw(_Right));
    }

    /// <summary>
    /// Runs ees on h with a default tag value and returns h.
    /// </summary>
    internal static std.fa* dwu(std.fa* h)
    {
        std._Zero_then_variadic_args_t _Al = default;
        ees((std.gb*)h, _Al);
        return h;
    }

    /// <summary>
    /// Empty body: the given range is not touched.
    /// </summary>
    internal static void dwv(std.eg* h, BACKUP_POINT_PARAM* A_0, BACKUP_POINT_PARAM* A_1)
    {
    }

    /// <summary>
    /// Teardown for 16-byte entries. gxm resolves to h itself, so the null check and the range
    /// start read h's first 8 bytes.
    /// </summary>
    internal static void dww(std.eg* h)
    {
        eay((std.fa*)h);
        if (*(long*)gxm((std.fa*)h) != 0)
        {
            // eaz forwards to efh, using h reinterpreted through dws, before anything is freed.
            eaz(h, (BACKUP_POINT_PARAM*)*(long*)gxm((std.fa*)h), (BACKUP_POINT_PARAM*)*(long*)gxl((std.fa*)h));
            // eba computes (gxk slot minus first slot) shifted right by 4. For example, 0x2040
            // minus 0x2000 gives 4 entries, so ebb passes 64 bytes to eua.
            ebb(dws((std.fa*)h), (BACKUP_POINT_PARAM*)*(long*)gxm((std.fa*)h), eba(h));
            *(long*)gxm((std.fa*)h) = 0;
            *(long*)gxl((std.fa*)h) = 0;
            *(long*)dwp((std.fa*)h) = 0L;
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dwx(std.eg* h)
    {
        // True when the gxk slot and the dwq slot differ.
        bool s = *(long*)gxk((std.fa*)h) != *(long*)dwq((std.fa*)h);
        return s;
    }

    /// <summary>
    /// dwz and gxp both return h itself as the start slot, through ebe/ech and gyz/gzq.
    /// </summary>
    internal static std.dd** dwz(std.fc* h)
    {
        std.dd** s = (std.dd**)ebe(h);
        return s;
    }

    internal static std.dd** gxp(std.fc* h)
    {
        std.dd** s = (std.dd**)gyz(h);
        return s;
    }

    internal static std.fd* dxa(std.fc* h)
    {
        std.fd* s = ebc((std.gd*)h);
        return s;
    }

    /// <summary>
    /// Same pattern as dwu: eet runs with a default tag value and h is returned.
    /// </summary>
    internal static std.fc* dxb(std.fc* h)
    {
        std._Zero_then_variadic_args_t _Al = default;
        eet((std.gd*)h, _Al);
        return h;
    }

    internal static void dxc(std.eh* h, std.dd* A_0, std.dd* A_1)
    {
    }

    /// <summary>
    /// Teardown for 32-byte entries whose start slot is h's own first 8 bytes. After etu and efi
    /// run over the range, the block is freed and three slots are zeroed, so a repeat call does
    /// nothing.
    /// </summary>
    internal static void dxd(std.eh* h)
    {
        ebf((std.fc*)h);
        if (*(long*)gxp((std.fc*)h) != 0)
        {
            ebg(h, (std.dd*)*(long*)gxp((std.fc*)h), (std.dd*)*(long*)gxo((std.fc*)h));
            // ebh shifts (ebd slot minus start) right by 5. The count must be computed here, while
            // the start slot is still set.
            ebi(dxa((std.fc*)h), (std.dd*)*(long*)gxp((std.fc*)h), ebh(h));
            *(long*)gxp((std.fc*)h) = 0;
            *(long*)gxo((std.fc*)h) = 0;
            *(long*)gyy((std.fc*)h) = 0L;
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dxe(std.eh* h)
    {
        // True when the ebd slot differs from the dwy slot.
        bool s = *(long*)ebd((std.fc*)h) != *(long*)dwy((std.fc*)h);
        return s;
    }

    /// <summary>
    /// dxg and gxs resolve to h itself, through eci and gzr.
    /// </summary>
    internal static VixDiskLibBlock** dxg(std.fe* h)
    {
        VixDiskLibBlock** s = (VixDiskLibBlock**)ebl(h);
        return s;
    }

    internal static VixDiskLibBlock** gxs(std.fe* h)
    {
        VixDiskLibBlock** s = (VixDiskLibBlock**)gzc(h);
        return s;
    }

    internal static std.ff* dxh(std.fe* h)
    {
        std.ff* s = ebj((std.gf*)h);
        return s;
    }

    internal static std.fe* dxi(std.fe* h)
    {
        std._Zero_then_variadic_args_t _Al = default;
        eeu((std.gf*)h, _Al);
        return h;
    }

    internal static void dxj(std.dr* h, VixDiskLibBlock* A_0, VixDiskLibBlock* A_1)
    {
    }

    /// <summary>
    /// Teardown for 16-byte block entries, following the dww pattern but with the gxs, gxr and gzb
    /// slots.
    /// </summary>
    internal static void dxk(std.dr* h)
    {
        ebm((std.fe*)h);
        if (*(long*)gxs((std.fe*)h) != 0)
        {
            ebn(h, (VixDiskLibBlock*)*(long*)gxs((std.fe*)h), (VixDiskLibBlock*)*(long*)gxr((std.fe*)h));
            // ebo shifts (ebk slot minus start) right by 4. A 0x30-byte span gives 3 entries, so
            // 48 bytes are passed to eua.
            ebp(dxh((std.fe*)h), (VixDiskLibBlock*)*(long*)gxs((std.fe*)h), ebo(h));
            *(long*)gxs((std.fe*)h) = 0;
            *(long*)gxr((std.fe*)h) = 0;
            *(long*)gzb((std.fe*)h) = 0L;
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dxl(std.dr* h)
    {
        // True when the ebk slot and the dxf slot differ.
        bool s = *(long*)ebk((std.fe*)h) != *(long*)dxf((std.fe*)h);
        return s;
    }

    /// <summary>
    /// Returns h unchanged and ignores _Al.
    /// </summary>
    internal static std.fi* dxn(std.fi* h, std.fi* _Al)
    {
        std.fi* s = h;
        return s;
    }

    /// <summary>
    /// Passes gzy(h) and _Al on to eev.
    /// </summary>
    internal static void dxo(std.fj* h, std.fi* _Al)
    {
        eev(gzy(h), _Al);
    }

    /// <summary>
    /// Forwards to the three-argument overload, supplying etn(erz(_Ptr)) as the third argument.
    /// </summary>
    internal static std.ee* dxp(std.ee* h, char* _Ptr)
    {
        std.ee* s = dxp(h, _Ptr, etn(erz(_Ptr)));
        return s;
    }

    /// <summary>
    /// Calls esu on h and returns s unchanged, so the result is whatever the caller passed in.
    /// </summary>
    internal static std.dy* dxr(std.dd* h, std.dy* s)
    {
        esu((std.hm*)h);
        std.dy* t = s;
        return t;
    }

    internal static std.ej* dxt(std.fk* h)
    {
        std.ej* s = (std.ej*)h;
        return s;
    }

    /// <summary>
    /// Empty body: neither operand is read or changed.
    /// </summary>
    internal static void dxu(std.du* h, std.du* _Right)
    {
    }

    /// <summary>
    /// Advances the stored pointer value by a fixed 7912 in place, then returns h.
    /// </summary>
    internal static std.du* dxv(std.du* h)
    {
        *(long*)h += 7912;
        std.du* s = h;
        return s;
    }

    /// <summary>
    /// Writes _Parg into the first 8 bytes, then calls eph with the container pointer.
    /// </summary>
    internal static std.du* dxw(std.du* h, TASK_RESTORE_DISK_INFO* _Parg, std._Container_base0* _Pvector)
    {
        *(long*)h = (long)_Parg;
        eph((std._Iterator_base0*)h, (void*)_Pvector);
        return h;
    }

    internal static std.el* dxx(std.fl* h)
    {
        std.el* s = (std.el*)h;
        return s;
    }

    internal static std.el* gxv(std.fl* h)
    {
        std.el* s = (std.el*)h;
        return s;
    }

    /// <summary>
    /// dxz and gxx both return h reinterpreted, with no offset.
    /// </summary>
    internal static std.fm* dxz(std.em* h)
    {
        std.fm* s = ebr((std.fl*)h);
        return s;
    }

    internal static std.fm* gxx(std.em* h)
    {
        std.fm* s = gzd((std.fl*)h);
        return s;
    }

    /// <summary>
    /// Runs etu on h itself, because gxx and gzd are pure casts.
    /// </summary>
    internal static void dya(std.em* h)
    {
        etu((std._Container_base0*)gxx(h));
    }

    internal static std.eo* dyb(std.fn* h)
    {
        std.eo* s = (std.eo*)h;
        return s;
    }

    internal static std.eo* gxy(std.fn* h)
    {
        std.eo* s = (std.eo*)h;
        return s;
    }

    internal static std.fo* dyd(std.ep* h)
    {
        std.fo* s = ebt((std.fn*)h);
        return s;
    }

    internal static std.fo* gya(std.ep* h)
    {
        std.fo* s = gze((std.fn*)h);
        return s;
    }

    /// <summary>
    /// Like dya, this hands h directly to etu.
    /// </summary>
    internal static void dye(std.ep* h)
    {
        etu((std._Container_base0*)gya(h));
    }

    internal static std.fp* dyg(std.eq* h)
    {
        std.fp* s = ebv((std.gh*)h);
        return s;
    }

    internal static std.fp* gyc(std.eq* h)
    {
        std.fp* s = gzf((std.gh*)h);
        return s;
    }

    internal static std.fq* dyh(std.eq* h)
    {
        std.fq* s = ebw((std.gh*)h);
        return s;
    }

    /// <summary>
    /// Calls etu on h, since gyc and gzf only cast it.
    /// </summary>
    internal static void dyi(std.eq* h)
    {
        etu((std._Container_base0*)gyc(h));
    }

    internal static std.fr* dyk(std.er* h)
    {
        std.fr* s = ebx((std.gi*)h);
        return s;
    }

    internal static std.fr* gyf(std.er* h)
    {
        std.fr* s = gzh((std.gi*)h);
        return s;
    }

    internal static std.fs* dyl(std.er* h)
    {
        std.fs* s = eby((std.gi*)h);
        return s;
    }

    /// <summary>
    /// Calls etu on h, since gyf and gzh only cast it.
    /// </summary>
    internal static void dym(std.er* h)
    {
        etu((std._Container_base0*)gyf(h));
    }

    internal static std.ft* dyo(std.es* h)
    {
        std.ft* s = ebz((std.gj*)h);
        return s;
    }

    internal static std.dw* dyp(std.es* h)
    {
        std.dw* s = eca((std.gj*)h);
        return s;
    }

    /// <summary>
    /// Calls etu on h, since dyo and ebz only cast it.
    /// </summary>
    internal static void dyq(std.es* h)
    {
        etu((std._Container_base0*)dyo(h));
    }

    /// <summary>
    /// Passes the range to eew together with h, which is reinterpreted by dyp.
    /// </summary>
    internal static void dys(std.dh* h, _tag_VMBACKUP_ERROR_INFO* _First, _tag_VMBACKUP_ERROR_INFO* _Last)
    {
        eew(_First, _Last, dyp((std.es*)h));
    }

    internal static ulong dyt(std.dh* h)
    {
        // Counts 40-byte entries from (gyh slot minus start slot), where gwz resolves to h's first
        // 8 bytes. For example, a 120-byte span gives 3.
        ulong s = (ulong)((*(long*)gyh((std.es*)h) - *(long*)gwz((std.es*)h)) / 40L);
        return s;
    }

    internal static _tag_VMBACKUP_ERROR_INFO* dyv(std.dw* h, ulong _Count)
    {
        // eex turns the count into an argument for etc, and the result is cast to the entry
        // pointer type.
        _tag_VMBACKUP_ERROR_INFO* s = (_tag_VMBACKUP_ERROR_INFO*)etc(eex(_Count));
        return s;
    }

    internal static void dyw(std.dw* h, _tag_VMBACKUP_ERROR_INFO* _Ptr, ulong _Count)
    {
        // Frees _Count times 40 bytes. The count must match the one used when the block was
        // allocated.
        eua((void*)_Ptr, _Count * 40uL);
    }

    internal static std.fu* dyy(std.et* h)
    {
        std.fu* s = ecc((std.gl*)h);
        return s;
    }

    internal static std.dy* dyz(std.et* h)
    {
        std.dy* s = ecd((std.gl*)h);
        return s;
    }

    /// <summary>
    /// Calls etu on h, since dyy and ecc only cast it.
    /// </summary>
    internal static void dza(std.et* h)
    {
        etu((std._Container_base0*)dyy(h));
    }

    internal static void dzc(std.dx* h, sbyte* _First, sbyte* _Last)
    {
        eey(_First, _Last, dyz((std.et*)h));
    }

    internal static ulong dzd(std.dx* h)
    {
        // Entries here are 1 byte, so the raw byte difference between the gyk slot and h's first
        // slot is the count without any division.
        ulong s = (ulong)(*(long*)gyk((std.et*)h) - *(long*)gxa((std.et*)h));
        return s;
    }

    internal static void* dzf(std.dz* h)
    {
        void* s = (void*)h;
        return s;
    }

    /// <summary>
    /// gyn returns h itself, so this is true exactly when dzh(h) yields h's own address.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dzi(std.dz* h)
    {
        bool s = (nint)dzh(h) == (nint)gyn(h);
        return s;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool dzk(std.dz* h)
    {
        // True only when dzh(h) returns null.
        bool s = dzh(h) == null;
        return s;
    }

    internal static std.ev* dzl(std.fx* h)
    {
        std.ev* s = (std.ev*)h;
        return s;
    }

    internal static std.ew* dzm(std.fx* h)
    {
        std.ew* s = (std.ew*)h;
        return s;
    }

    /// <summary>
    /// Same store pattern as dxw: the pointer goes into the first 8 bytes and eph gets the
    /// container.
    /// </summary>
    internal static std.bw* dzn(std.bw* h, std.db* _Parg, std._Container_base0* _Pvector)
    {
        *(long*)h = (long)_Parg;
        eph((std._Iterator_base0*)h, (void*)_Pvector);
        return h;
    }

    internal static std.ev* gxd(std.eu* h)
    {
        std.ev* s = gyo((std.fx*)h);
        return s;
    }

    /// <summary>
    /// Calls etu on dvm(h).
    /// </summary>
    internal static void dzp(std.eu* h)
    {
        etu((std._Container_base0*)dvm(h));
    }

    internal static void dzq(std.ec* h, std.db* _First, std.db* _Last)
    {
        efa(_First, _Last, dvn((std.eu*)h));
    }

    internal static ulong dzr(std.ec* h)
    {
        // Shifting right by 6 divides the byte span by 64. A span of 0x100 bytes gives 4 entries.
        ulong s = (ulong)(*(long*)dzo((std.eu*)h) - *(long*)dvl((std.eu*)h) >> 6);
        return s;
    }

    internal static void dzs(std.ew* h, std.db* _Ptr, ulong _Count)
    {
        // Frees _Count times 64 bytes through eua.
        eua((void*)_Ptr, _Count * 64uL);
    }

    internal static std.fy* dzu(std.ex* h)
    {
        std.fy* s = ece((std.gm*)h);
        return s;
    }

    internal static std.fy* gys(std.ex* h)
    {
        std.fy* s = gzn((std.gm*)h);
        return s;
    }

    internal static std.fz* dzv(std.ex* h)
    {
        std.fz* s = ecf((std.gm*)h);
        return s;
    }

    /// <summary>
    /// Calls etu on h, since gys and gzn only cast it.
    /// </summary>
    internal static void dzw(std.ex* h)
    {
        etu((std._Container_base0*)gys(h));
    }

    internal static void dzx(std.ed* h, VMWARE_CLONE_PERCENT* _First, VMWARE_CLONE_PERCENT* _Last)
    {
        efb(_First, _Last, dzv((std.ex*)h));
    }

    internal static ulong dzy(std.ed* h)
    {
        // Counts 288-byte entries. For example, a 576-byte span gives 2.
        ulong s = (ulong)((*(long*)gyr((std.ex*)h) - *(long*)dvu((std.ex*)h)) / 288L);
        return s;
    }

    internal static void dzz(std.fz* h, VMWARE_CLONE_PERCENT* _Ptr, ulong _Count)
    {
        // Frees 288 times _Count bytes.
        eua((void*)_Ptr, 288uL * _Count);
    }

    internal static void eab(std.dn* h, _tag_VMBACKUP_DISK_INFO_V2** _First, _tag_VMBACKUP_DISK_INFO_V2** _Last)
    {
        // Uses gwr, the same helper whose result dwa passes to eae.
        efc(_First, _Last, gwr((std.em*)h));
    }

    internal static ulong eac(std.dn* h)
    {
        // The span is divided by 8 via the shift, so 0x40 bytes gives 8 entries.
        ulong s = (ulong)(*(long*)dxy((std.em*)h) - *(long*)dui((std.em*)h) >> 3);
        return s;
    }

    /// <summary>
    /// Allocates through etc(efd(_Count)), the same path eak uses. dwa stores the result as the new
    /// block start.
    /// </summary>
    internal static _tag_VMBACKUP_DISK_INFO_V2** eae(std.el* h, ulong _Count)
    {
        _tag_VMBACKUP_DISK_INFO_V2** s = (_tag_VMBACKUP_DISK_INFO_V2**)etc(efd(_Count));
        return s;
    }

    /// <summary>
    /// Frees _Count times 8 bytes. This is the release counterpart of eae.
    /// </summary>
    internal static void eaf(std.el* h, _tag_VMBACKUP_DISK_INFO_V2** _Ptr, ulong _Count)
    {
        eua((void*)_Ptr, _Count * 8uL);
    }

    internal static void eah(std.dm* h, _tag_VMBACKUP_DISK_INFO** _First, _tag_VMBACKUP_DISK_INFO** _Last)
    {
        efe(_First, _Last, gwu((std.ep*)h));
    }

    /// <summary>
    /// (dyc slot minus dun slot) shifted right by 3. dwd relies on this count when it frees the
    /// block.
    /// </summary>
    internal static ulong eai(std.dm* h)
    {
        ulong s = (ulong)(*(long*)dyc((std.ep*)h) - *(long*)dun((std.ep*)h) >> 3);
        return s;
    }

    internal static _tag_VMBACKUP_DISK_INFO** eak(std.eo* h, ulong _Count)
    {
        _tag_VMBACKUP_DISK_INFO** s = (_tag_VMBACKUP_DISK_INFO**)etc(efd(_Count));
        return s;
    }

    internal static void eal(std.eo* h, _tag_VMBACKUP_DISK_INFO** _Ptr, ulong _Count)
    {
        eua((void*)_Ptr, _Count * 8uL);
    }

    internal static void eam(std.dl* h, TASK_BACKUP_DISK_INFO* _First, TASK_BACKUP_DISK_INFO* _Last)
    {
        eff(_First, _Last, dyh((std.eq*)h));
    }

    internal static ulong ean(std.dl* h)
    {
        ulong s = (ulong)((*(long*)gyb((std.eq*)h) - *(long*)dur((std.eq*)h)) / 96L);
        return s;
    }

    /// <summary>
    /// Releases 96 bytes per entry, matching the divisor in ean.
    /// </summary>
    internal static void eao(std.fq* h, TASK_BACKUP_DISK_INFO* _Ptr, ulong _Count)
    {
        eua((void*)_Ptr, _Count * 96uL);
    }

    internal static void eap(std.dj* h, std.ee* _First, std.ee* _Last)
    {
        efg(_First, _Last, dyl((std.er*)h));
    }

    internal static ulong eaq(std.dj* h)
    {
        ulong s = (ulong)(*(long*)gye((std.er*)h) - *(long*)dut((std.er*)h) >> 5);
        return s;
    }

    /// <summary>
    /// Releases 32 bytes per entry, matching the shift in eaq.
    /// </summary>
    internal static void ear(std.fs* h, std.ee* _Ptr, ulong _Count)
    {
        eua((void*)_Ptr, _Count * 32uL);
    }

    internal static std.ez* eas(std.ga* h)
    {
        std.ez* s = (std.ez*)h;
        return s;
    }

    internal static void eat(std.ef* h, std.ef* _Right)
    {
    }

    /// <summary>
    /// Mutates the pointer stored in h by a fixed 7880 and returns h, which dsm relies on for its
    /// own result.
    /// </summary>
    internal static std.ef* eau(std.ef* h)
    {
        *(long*)h += 7880;
        std.ef* s = h;
        return s;
    }

    /// <summary>
    /// Sets the pointer first, then calls eph. dwl exposes this step through a different pointer
    /// type.
    /// </summary>
    internal static std.ef* eav(std.ef* h, TASK_DISK_INFO* _Parg, std._Container_base0* _Pvector)
    {
        *(long*)h = (long)_Parg;
        eph((std._Iterator_base0*)h, (void*)_Pvector);
        return h;
    }

    internal static std.ez* gxj(std.ey* h)
    {
        std.ez* s = gyu((std.ga*)h);
        return s;
    }

    internal static std.fb* eaw(std.gb* h)
    {
        std.fb* s = (std.fb*)h;
        return s;
    }

    internal static std.gc* eax(std.fa* h)
    {
        std.gc* s = ecg((std.gb*)h);
        return s;
    }

    internal static std.gc* gyw(std.fa* h)
    {
        std.gc* s = gzp((std.gb*)h);
        return s;
    }

    /// <summary>
    /// Calls etu on h, since gyw and gzp only cast it.
    /// </summary>
    internal static void eay(std.fa* h)
    {
        etu((std._Container_base0*)gyw(h));
    }

    internal static void eaz(std.eg* h, BACKUP_POINT_PARAM* _First, BACKUP_POINT_PARAM* _Last)
    {
        efh(_First, _Last, dws((std.fa*)h));
    }

    internal static ulong eba(std.eg* h)
    {
        // gxk slot minus h's first slot, shifted right by 4, gives the count of 16-byte entries.
        ulong s = (ulong)(*(long*)gxk((std.fa*)h) - *(long*)dwr((std.fa*)h) >> 4);
        return s;
    }

    internal static void ebb(std.fb* h, BACKUP_POINT_PARAM* _Ptr, ulong _Count)
    {
        eua((void*)_Ptr, _Count * 16uL);
    }

    internal static std.fd* ebc(std.gd* h)
    {
        std.fd* s = (std.fd*)h;
        return s;
    }

    internal static std.ge* ebe(std.fc* h)
    {
        std.ge* s = ech((std.gd*)h);
        return s;
    }

    internal static std.ge* gyz(std.fc* h)
    {
        std.ge* s = gzq((std.gd*)h);
        return s;
    }

    internal static void ebf(std.fc* h)
    {
        etu((std._Container_base0*)gyz(h));
    }

    internal static void ebg(std.eh* h, std.dd* _First, std.dd* _Last)
    {
        efi(_First, _Last, dxa((std.fc*)h));
    }

    internal static ulong ebh(std.eh* h)
    {
        // A shift by 5 divides the span by 32, matching the size freed in ebi.
        ulong s = (ulong)(*(long*)ebd((std.fc*)h) - *(long*)dwz((std.fc*)h) >> 5);
        return s;
    }

    internal static void ebi(std.fd* h, std.dd* _Ptr, ulong _Count)
    {
        eua((void*)_Ptr, _Count * 32uL);
    }

    internal static std.ff* ebj(std.gf* h)
    {
        std.ff* s = (std.ff*)h;
        return s;
    }

    internal static std.gg* ebl(std.fe* h)
    {
        std.gg* s = eci((std.gf*)h);
        return s;
    }

    internal static std.gg* gzc(std.fe* h)
    {
        std.gg* s = gzr((std.gf*)h);
        return s;
    }

    internal static void ebm(std.fe* h)
    {
        etu((std._Container_base0*)gzc(h));
    }

    internal static void ebn(std.dr* h, VixDiskLibBlock* _First, VixDiskLibBlock* _Last)
    {
        efj(_First, _Last, dxh((std.fe*)h));
    }

    internal static ulong ebo(std.dr* h)
    {
        // A shift by 4 divides the span by 16, matching the size freed in ebp.
        ulong s = (ulong)(*(long*)ebk((std.fe*)h) - *(long*)dxg((std.fe*)h) >> 4);
        return s;
    }

    internal static void ebp(std.ff* h, VixDiskLibBlock* _Ptr, ulong _Count)
    {
        eua((void*)_Ptr, _Count * 16uL);
    }

    internal static std.fm* ebr(std.fl* h)
    {
        std.fm* s = (std.fm*)h;
        return s;
    }

    internal static std.fm* gzd(std.fl* h)
    {
        std.fm* s = (std.fm*)h;
        return s;
    }

    /// <summary>
    /// Returns one fixed value and ignores its argument. ebu does the same.
    /// </summary>
    internal static ulong ebs(std.el* A_0)
    {
        ulong h = 2305843009213693951L;
        return h;
    }

    internal static std.fo* ebt(std.fn* h)
    {
        std.fo* s = (std.fo*)h;
        return s;
    }

    internal static std.fo* gze(std.fn* h)
    {
        std.fo* s = (std.fo*)h;
        return s;
    }

    internal static ulong ebu(std.eo* A_0)
    {
        ulong h = 2305843009213693951L;
        return h;
    }

    internal static std.fp* ebv(std.gh* h)
    {
        std.fp* s = (std.fp*)h;
        return s;
    }

    internal static std.fp* gzf(std.gh* h)
    {
        std.fp* s = (std.fp*)h;
        return s;
    }

    internal static std.fq* ebw(std.gh* h)
    {
        std.fq* s = (std.fq*)h;
        return s;
    }

    internal static std.fr* ebx(std.gi* h)
    {
        std.fr* s = (std.fr*)h;
        return s;
    }

    internal static std.fr* gzh(std.gi* h)
    {
        std.fr* s = (std.fr*)h;
        return s;
    }

    internal static std.fs* eby(std.gi* h)
    {
        std.fs* s = (std.fs*)h;
        return s;
    }

    internal static std.ft* ebz(std.gj* h)
    {
        std.ft* s = (std.ft*)h;
        return s;
    }

    internal static std.dw* eca(std.gj* h)
    {
        std.dw* s = (std.dw*)h;
        return s;
    }

    /// <summary>
    /// Returns its own fixed value and ignores its argument.
    /// </summary>
    internal static ulong ecb(std.dw* A_0)
    {
        ulong h = 461168601842738790L;
        return h;
    }

    /// <summary>
    /// Resolves through gyi and gzj to h itself, so dyt reads h's first 8 bytes as the start.
    /// </summary>
    internal static _tag_VMBACKUP_ERROR_INFO** gwz(std.es* h)
    {
        _tag_VMBACKUP_ERROR_INFO** s = (_tag_VMBACKUP_ERROR_INFO**)gyi(h);
        return s;
    }

    internal static std.dw* gyj(std.es* h)
    {
        std.dw* s = gzk((std.gj*)h);
        return s;
    }

    internal static std.fu* ecc(std.gl* h)
    {
        std.fu* s = (std.fu*)h;
        return s;
    }

    internal static std.dy* ecd(std.gl* h)
    {
        std.dy* s = (std.dy*)h;
        return s;
    }

    /// <summary>
    /// Resolves through gyl and gzl to h itself, which gives dzd its start slot.
    /// </summary>
    internal static sbyte** gxa(std.et* h)
    {
        sbyte** s = (sbyte**)gyl(h);
        return s;
    }

    internal static std.dy* gym(std.et* h)
    {
        std.dy* s = gzm((std.gl*)h);
        return s;
    }

    internal static void* gyn(std.dz* h)
    {
        void* s = (void*)h;
        return s;
    }

    internal static std.ev* gyo(std.fx* h)
    {
        std.ev* s = (std.ev*)h;
        return s;
    }

    internal static std.fy* ece(std.gm* h)
    {
        std.fy* s = (std.fy*)h;
        return s;
    }

    internal static std.fy* gzn(std.gm* h)
    {
        std.fy* s = (std.fy*)h;
        return s;
    }

    internal static std.fz* ecf(std.gm* h)
    {
        std.fz* s = (std.fz*)h;
        return s;
    }

    internal static std.ez* gyu(std.ga* h)
    {
        std.ez* s = (std.ez*)h;
        return s;
    }

    internal static std.gc* ecg(std.gb* h)
    {
        std.gc* s = (std.gc*)h;
        return s;
    }

    internal static std.gc* gzp(std.gb* h)
    {
        std.gc* s = (std.gc*)h;
        return s;
    }

    internal static std.ge* ech(std.gd* h)
    {
        std.ge* s = (std.ge*)h;
        return s;
    }

    internal static std.ge* gzq(std.gd* h)
    {
        std.ge* s = (std.ge*)h;
        return s;
    }

    internal static std.gg* eci(std.gf* h)
    {
        std.gg* s = (std.gg*)h;
        return s;
    }

    internal static std.gg* gzr(std.gf* h)
    {
        std.gg* s = (std.gg*)h;
        return s;
    }

    internal static std.dw* gzk(std.gj* h)
    {
        std.dw* s = (std.dw*)h;
        return s;
    }

    internal static std.ft* gyi(std.es* h)
    {
        std.ft* s = gzj((std.gj*)h);
        return s;
    }

    internal static std.dy* gzm(std.gl* h)
    {
        std.dy* s = (std.dy*)h;
        return s;
    }

    internal static std.fu* gyl(std.et* h)
    {
        std.fu* s = gzl((std.gl*)h);
        return s;
    }

    internal static std.ft* gzj(std.gj* h)
    {
        std.ft* s = (std.ft*)h;
        return s;
    }

    internal static std.fu* gzl(std.gl* h)
    {
        std.fu* s = (std.fu*)h;
        return s;
    }

    /// <summary>
    /// Returns efw(_Other) and ignores the second argument.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ecl(std.db* _Other, void* __unnamed001)
    {
        bool h = efw(_Other);
        return h;
    }

    /// <summary>
    /// Copies a null-terminated string with strcpy_s, treating the destination as 260 bytes, so the
    /// source can be at most 259 characters plus its terminator. The strcpy_s result is returned as
    /// is, zero meaning success.
    /// </summary>
    internal static int ecm(a.go* _Destination, sbyte* _Source)
    {
        int h = strcpy_s((sbyte*)_Destination, 260uL, _Source);
        return h;
    }

    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    internal static e.__l8.df* ecn(e.__l8.df* _Arg)
    {
        e.__l8.df* h = _Arg;
        return h;
    }
}
