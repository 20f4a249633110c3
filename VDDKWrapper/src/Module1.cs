/*
 * Native objects are modelled here as raw memory at known offsets, and these helpers stand in for
 * their C++ methods. A handle wrapper keeps a 64-bit value in its first 8 bytes and uses -1 to
 * mean empty: construct sets -1, attach fills only an empty slot, detach hands the value out and
 * resets the slot, and close or destruct call CloseHandle only when a value is stored. Vector-like
 * containers are reached through pointer slots for the first element, the end of the built
 * elements and the end of capacity. Element addresses and counts come from byte offsets and each
 * type's fixed element size. Tidy and Buy both leave all three slots zero before any new block, so
 * a container is either empty or has a full set of pointers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
	[SpecialName]
	internal static unsafe std.da* AllocatorCopyConstruct(std.da* h, std.da* A_0) => h;

	/// <summary>
	/// Writes the -1 empty marker. Attach, Destruct and Close all test for that exact value, so
	/// every handle must pass through here before use.
	/// </summary>
	internal static unsafe CAMHandle* CAMHandleConstruct(CAMHandle* h)
	{
		*(long*)h = -1L;
		return h;
	}

	/// <summary>
	/// Move-construct. s is set to -1 first so that Attach sees an empty slot and accepts the
	/// value. Detach then leaves h at -1, so only s owns the handle and destructing h closes
	/// nothing. For example, if h holds 0x40, afterwards s holds 0x40 and h holds -1.
	/// </summary>
	[SpecialName]
	internal static unsafe CAMHandle* CAMHandleConstruct(CAMHandle* s, CAMHandle* h)
	{
		*(long*)s = -1L;
		// Detach runs before Attach as the argument. Without the -1 written just above, Attach
		// would test uninitialised memory and could refuse the handle, leaving it owned by no one.
		CAMHandleAttach(s, CAMHandleDetach(h));
		return s;
	}

	/// <summary>
	/// A moved-from or never-attached handle still holds -1 and is skipped, so CloseHandle is never
	/// called with the marker value.
	/// </summary>
	internal static unsafe void CAMHandleDestruct(CAMHandle* h)
	{
		if (*(long*)h != -1L)
		{
			CAMHandleClose(h);
		}
	}

	/// <summary>
	/// Only an empty slot accepts h. If s already holds a handle, h is ignored and nothing is
	/// closed, so the caller still owns h.
	/// </summary>
	internal static unsafe void CAMHandleAttach(CAMHandle* s, void* h)
	{
		bool flag = *(long*)s == -1L;
		if (flag)
		{
			*(long*)s = (long)h;
		}
	}

	/// <summary>
	/// Returns whatever is stored, -1 included, and marks the slot empty. The caller then owns the
	/// value, and a later Destruct on h does nothing.
	/// </summary>
	internal static unsafe void* CAMHandleDetach(CAMHandle* h)
	{
		void* result = (void*)-1L;
		result = (void*)*(long*)h;
		*(long*)h = -1L;
		return result;
	}

	/// <summary>
	/// Resetting to -1 right after CloseHandle makes a second Close, or a later Destruct, skip the
	/// same value.
	/// </summary>
	internal static unsafe void CAMHandleClose(CAMHandle* h)
	{
		bool flag = *(long*)h != -1L;
		if (flag)
		{
			CloseHandle((void*)*(long*)h);
			*(long*)h = -1L;
		}
	}

	/// <summary>
	/// A CAMFile is handled as a CAMHandle at the same address, so its first 8 bytes are the handle
	/// slot and it starts at -1.
	/// </summary>
	internal static unsafe CAMFile* CAMFileConstruct(CAMFile* h)
	{
		CAMHandleConstruct((CAMHandle*)h);
		return h;
	}

	/// <summary>
	/// Moves the handle out of file into h through the CAMHandle move, which leaves file at -1.
	/// </summary>
	[SpecialName]
	internal static unsafe CAMFile* CAMFileConstruct(CAMFile* h, CAMFile* file)
	{
		CAMHandleConstruct((CAMHandle*)h, (CAMHandle*)file);
		return h;
	}

	/// <summary>
	/// Thread entry point. A null param skips the work. Otherwise doi runs on the pool until it
	/// returns. The exit code is 0 in both cases.
	/// </summary>
	internal static unsafe uint ThreadPoolWorker(void* param)
	{
		bool flag = param != null;
		if (flag)
		{
			doi((CSimpleThreadPool*)param);
		}
		uint result = 0U;
		return result;
	}

	/// <summary>
	/// Polls dol every 500 ms and returns only once dol yields false. There is no timeout, so this
	/// blocks for as long as dol stays true.
	/// </summary>
	internal static unsafe void ThreadPoolWaitIdle(CSimpleThreadPool* h)
	{
		while (dol(h))
		{
			Sleep(500U);
		}
	}

	internal static unsafe void TaskDestruct(std.db* h)
	{
		TaskRelease((std.dz*)h);
	}

	/// <summary>
	/// The section pointer is kept in the lock's first 8 bytes, and ScopedLockDestruct reads that
	/// same slot to leave. Each construct must be paired with exactly one destruct on the same
	/// object, and the slot must not change in between. Entering blocks until the section is free.
	/// </summary>
	internal static unsafe d.CScopedCriticalSection* ScopedLockConstruct(d.CScopedCriticalSection* h, _RTL_CRITICAL_SECTION* section)
	{
		*(long*)h = (long)section;
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)*(long*)h);
		return h;
	}

	internal static unsafe void ScopedLockDestruct(d.CScopedCriticalSection* h)
	{
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(long*)h);
	}

	internal static unsafe void CAMFileDestruct(CAMFile* h)
	{
		CAMHandleDestruct((CAMHandle*)h);
	}

	internal static unsafe void LocalParamDestruct(c.__l2.di* h)
	{
		esd((std.dd*)h);
	}

	/// <summary>
	/// lp carries the operator's address as a 64-bit integer, so it must be a valid CBackupOperater
	/// pointer. dpr runs on it and the result is always 0.
	/// </summary>
	internal static unsafe int BackupOperaterThread(long lp)
	{
		int result;
		CBackupOperater* ptr = (CBackupOperater*)lp;
		dpr(ptr);
		result = 0;
		return result;
	}

	/// <summary>
	/// Built on RestoreDiskIteratorEqual, so the dxu call there also runs here.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool RestoreDiskIteratorNotEqual(std.du* h, std.du* _Right)
	{
		bool result = !RestoreDiskIteratorEqual(h, _Right);
		return result;
	}

	/// <summary>
	/// Reads the element pointer stored in the iterator. ToRestoreDiskPointer returns its argument
	/// unchanged.
	/// </summary>
	internal static unsafe TASK_RESTORE_DISK_INFO* RestoreDiskIteratorDereference(std.dv* h) => ToRestoreDiskPointer(RestoreDiskIteratorPointer((std.du*)h));

	internal static unsafe TASK_RESTORE_DISK_INFO* ToRestoreDiskPointer(TASK_RESTORE_DISK_INFO* _Ptr) => _Ptr;

	/// <summary>
	/// Elements are 40 bytes each, so _Pos 3 gives first + 120. _Pos must be below the element
	/// count; nothing here checks it.
	/// </summary>
	internal static unsafe _tag_VMBACKUP_ERROR_INFO* ErrorInfoAt(std.dh* h, ulong _Pos) => (_tag_VMBACKUP_ERROR_INFO*)((long)*ErrorInfoVectorMyFirst((std.es*)h) + (long)(_Pos * 40UL));

	internal static unsafe void ErrorInfoVectorDestruct(std.dh* h)
	{
		ErrorInfoVectorTidy(h);
	}

	internal static unsafe std.dw* InitializerListCopy(std.dw* h) => h;

	/// <summary>
	/// Elements are single bytes, so the address is first + _Pos.
	/// </summary>
	internal static unsafe sbyte* CharAt(std.dx* h, ulong _Pos) => (sbyte*)((long)*CharVectorMyFirst((std.et*)h) + (long)_Pos);

	internal static unsafe void CharVectorDestruct(std.dx* h)
	{
		CharVectorTidy(h);
	}

	internal static unsafe void TaskRelease(std.dz* h)
	{
		dve(h);
	}

	internal static unsafe std.db* TaskIteratorDereference(std.eb* h) => TaskIteratorPointer((std.bw*)h);

	internal static unsafe ulong TaskCount(std.ec* h)
	{
		// The shift by 6 divides by the 64-byte element size. A span of 640 bytes between the two
		// slots gives 10 tasks.
		ulong result = (ulong)(*(long*)dvk((std.eu*)h) - *(long*)TaskVectorFirstView((std.eu*)h) >> 6);
		return result;
	}

	/// <summary>
	/// The iterator is built in the caller's storage at __result, from the first-element pointer
	/// and the container pair, and the same address is returned.
	/// </summary>
	internal static unsafe std.eb* TaskBegin(std.ec* h, std.eb* __result)
	{
		TaskIteratorConstruct(__result, *TaskVectorMyFirst((std.eu*)h), (std._Container_base0*)ecu(TaskVectorPair((std.eu*)h)));
		std.eb* result = __result;
		return result;
	}

	internal static unsafe void TaskPushBack(std.ec* h, std.db* _Val)
	{
		TaskEmplaceBack(h, _Val);
	}

	/// <summary>
	/// When capacity remains, the element is built in place. Otherwise eda gets the current
	/// end-of-elements pointer as the insert position.
	/// </summary>
	internal static unsafe void TaskEmplaceBack(std.ec* h, std.db* _Val)
	{
		bool flag = TaskVectorHasUnusedCapacity(h);
		if (flag)
		{
			TaskEmplaceBackWithUnusedCapacity(h, ecy(_Val));
		}
		else
		{
			eda(h, *(long*)gxb((std.eu*)h), ecy(_Val));
		}
	}

	/// <summary>
	/// The element is built at the current end pointer before that pointer moves, so the count
	/// never includes a slot that has not been built yet.
	/// </summary>
	internal static unsafe void TaskEmplaceBackWithUnusedCapacity(std.ec* h, std.db* _Val)
	{
		ecz(TaskVectorAllocator((std.eu*)h), ecw(*(long*)gxb((std.eu*)h)), ecy(_Val));
		// TaskVectorOrphanRange has an empty body, so this call changes nothing.
		TaskVectorOrphanRange(h, *gxb((std.eu*)h), *gxb((std.eu*)h));
		std.db** ptr = gxb((std.eu*)h);
		*(long*)ptr = *(long*)ptr + 64L;
	}

	internal static unsafe void TaskVectorDestruct(std.ec* h)
	{
		TaskVectorTidy(h);
	}

	/// <summary>
	/// The pointer slots are set up through TaskVectorPairConstruct; no allocation happens here.
	/// </summary>
	internal static unsafe std.ec* TaskVectorConstruct(std.ec* h)
	{
		TaskVectorPairConstruct((std.eu*)h);
		return h;
	}

	/// <summary>
	/// A_0 is ignored. The task is reset through dzg with 0.
	/// </summary>
	internal static unsafe std.db* TaskConstructEmpty(std.db* h, void* A_0)
	{
		TaskResetEmpty((std.dz*)h);
		return h;
	}

	/// <summary>
	/// Elements are 288 bytes each, so _Pos 2 gives first + 576.
	/// </summary>
	internal static unsafe VMWARE_CLONE_PERCENT* ClonePercentAt(std.ed* h, ulong _Pos) => (VMWARE_CLONE_PERCENT*)((long)*ClonePercentVectorMyFirst((std.ex*)h) + (long)(_Pos * 288UL));

	/// <summary>
	/// Signed division by 288. A span of 864 bytes gives 3.
	/// </summary>
	internal static unsafe ulong ClonePercentCount(std.ed* h) => (ulong)((*(long*)dvt((std.ex*)h) - *(long*)ClonePercentVectorFirstView((std.ex*)h)) / 288L);

	/// <summary>
	/// Returns the value in the gxf slot, which ClonePercentVectorTidy passes as the end of the
	/// range that starts at the first pointer.
	/// </summary>
	internal static unsafe VMWARE_CLONE_PERCENT* ClonePercentLast(std.ed* h) => (VMWARE_CLONE_PERCENT*)*(long*)gxf((std.ex*)h);

	internal static unsafe VMWARE_CLONE_PERCENT* ClonePercentFirst(std.ed* h) => *ClonePercentVectorMyFirst((std.ex*)h);

	/// <summary>
	/// The guard's first 8 bytes hold the container pointer set by ClonePercentGuardConstruct. That
	/// container's allocator is used to value-construct _Count elements at _Dest.
	/// </summary>
	internal static unsafe VMWARE_CLONE_PERCENT* ClonePercentGuardConstructRange(std.y.__l2.cw* h, VMWARE_CLONE_PERCENT* _Dest, ulong _Count) => ClonePercentValueConstructN((std.ed*)*(long*)h, _Dest, _Count);

	internal static unsafe std.y.__l2.cw* ClonePercentGuardConstruct(std.y.__l2.cw* h, std.ed* _This)
	{
		*(long*)h = (long)_This;
		return h;
	}

	internal static unsafe void ClonePercentVectorDestruct(std.ed* h)
	{
		ClonePercentVectorTidy(h);
	}

	internal static unsafe std.ed* ClonePercentVectorConstruct(std.ed* h)
	{
		ClonePercentVectorPairConstruct((std.ex*)h);
		return h;
	}

	/// <summary>
	/// The elements are 8-byte pointers. This returns the address of slot _Pos, not the disk info
	/// itself, so callers dereference once more.
	/// </summary>
	internal static unsafe _tag_VMBACKUP_DISK_INFO_V2** DiskInfoV2At(std.dn* h, ulong _Pos) => (_tag_VMBACKUP_DISK_INFO_V2**)((long)*DiskInfoV2VectorMyFirst((std.em*)h) + (long)(_Pos * 8UL));

	/// <summary>
	/// The shift by 3 divides by the 8-byte pointer size.
	/// </summary>
	internal static unsafe ulong DiskInfoV2Count(std.dn* h) => (ulong)(*(long*)duh((std.em*)h) - *(long*)DiskInfoV2VectorFirstView((std.em*)h) >> 3);

	internal static unsafe void DiskInfoV2PushBack(std.dn* h, _tag_VMBACKUP_DISK_INFO_V2** _Val)
	{
		DiskInfoV2EmplaceBack(h, _Val);
	}

	/// <summary>
	/// Same choice as TaskEmplaceBack: dwb decides between building in place and handing the end
	/// pointer to edg.
	/// </summary>
	internal static unsafe void DiskInfoV2EmplaceBack(std.dn* h, _tag_VMBACKUP_DISK_INFO_V2** _Val)
	{
		bool flag = dwb(h);
		if (flag)
		{
			DiskInfoV2EmplaceBackWithUnusedCapacity(h, edd(_Val));
		}
		else
		{
			edg(h, *(long*)gwp((std.em*)h), edd(_Val));
		}
	}

	internal static unsafe void DiskInfoV2EmplaceBackWithUnusedCapacity(std.dn* h, _tag_VMBACKUP_DISK_INFO_V2** _Val)
	{
		edf(DiskInfoV2VectorAllocatorRef((std.em*)h), ede(*(long*)gwp((std.em*)h)), edd(_Val));
		DiskInfoV2VectorOrphanRange(h, *gwp((std.em*)h), *gwp((std.em*)h));
		_tag_VMBACKUP_DISK_INFO_V2*** ptr = gwp((std.em*)h);
		*(long*)ptr = *(long*)ptr + 8L;
	}

	internal static unsafe void DiskInfoV2VectorDestruct(std.dn* h)
	{
		DiskInfoV2VectorTidy(h);
	}

	internal static unsafe std.dn* DiskInfoV2VectorConstruct(std.dn* h)
	{
		DiskInfoV2VectorPairConstruct((std.em*)h);
		return h;
	}

	/// <summary>
	/// The same layout as DiskInfoV2At: slot _Pos at first + _Pos * 8.
	/// </summary>
	internal static unsafe _tag_VMBACKUP_DISK_INFO** DiskInfoAt(std.dm* h, ulong _Pos) => (_tag_VMBACKUP_DISK_INFO**)((long)*DiskInfoVectorMyFirst((std.ep*)h) + (long)(_Pos * 8UL));

	internal static unsafe ulong DiskInfoCount(std.dm* h) => (ulong)(*(long*)dum((std.ep*)h) - *(long*)DiskInfoVectorFirstView((std.ep*)h) >> 3);

	internal static unsafe void DiskInfoPushBack(std.dm* h, _tag_VMBACKUP_DISK_INFO** _Val)
	{
		DiskInfoEmplaceBack(h, _Val);
	}

	/// <summary>
	/// dwf decides between the in-place path and edm with the current end pointer.
	/// </summary>
	internal static unsafe void DiskInfoEmplaceBack(std.dm* h, _tag_VMBACKUP_DISK_INFO** _Val)
	{
		bool flag = dwf(h);
		if (flag)
		{
			DiskInfoEmplaceBackWithUnusedCapacity(h, edj(_Val));
		}
		else
		{
			edm(h, *(long*)gws((std.ep*)h), edj(_Val));
		}
	}

	internal static unsafe void DiskInfoEmplaceBackWithUnusedCapacity(std.dm* h, _tag_VMBACKUP_DISK_INFO** _Val)
	{
		edl(DiskInfoVectorAllocatorRef((std.ep*)h), edk(*(long*)gws((std.ep*)h)), edj(_Val));
		// dwc receives the end pointer twice as raw 64-bit values, marking an empty range at the
		// new element.
		dwc(h, *(long*)gws((std.ep*)h), *(long*)gws((std.ep*)h));
		_tag_VMBACKUP_DISK_INFO*** ptr = gws((std.ep*)h);
		*(long*)ptr = *(long*)ptr + 8L;
	}

	internal static unsafe void DiskInfoVectorDestruct(std.dm* h)
	{
		dwd(h);
	}

	internal static unsafe std.dm* DiskInfoVectorConstruct(std.dm* h)
	{
		DiskInfoVectorPairConstruct((std.ep*)h);
		return h;
	}

	/// <summary>
	/// Elements are 96 bytes; _Pos 1 gives first + 96.
	/// </summary>
	internal static unsafe TASK_BACKUP_DISK_INFO* BackupDiskAt(std.dl* h, ulong _Pos) => (TASK_BACKUP_DISK_INFO*)((long)*BackupDiskVectorMyFirst((std.eq*)h) + (long)(_Pos * 96UL));

	/// <summary>
	/// Signed division by 96. A span of 480 bytes gives 5.
	/// </summary>
	internal static unsafe ulong BackupDiskCount(std.dl* h) => (ulong)((*(long*)duq((std.eq*)h) - *(long*)BackupDiskVectorFirstView((std.eq*)h)) / 96L);

	internal static unsafe void BackupDiskVectorDestruct(std.dl* h)
	{
		dwg(h);
	}

	/// <summary>
	/// Elements are 7912 bytes; _Pos 2 gives first + 15824.
	/// </summary>
	internal static unsafe TASK_RESTORE_DISK_INFO* RestoreDiskAt(std.dk* h, ulong _Pos) => (TASK_RESTORE_DISK_INFO*)((long)*RestoreDiskVectorMyFirst((std.ei*)h) + (long)(_Pos * 7912UL));

	/// <summary>
	/// The end iterator takes the pointer from the dud slot. RestoreDiskBegin takes the
	/// first-element slot instead, and both share the same container pair.
	/// </summary>
	internal static unsafe std.dv* RestoreDiskEnd(std.dk* h, std.dv* _Written)
	{
		RestoreDiskIteratorConstruct(_Written, (TASK_RESTORE_DISK_INFO*)*(long*)dud((std.ei*)h), (std._Container_base0*)edp(RestoreDiskVectorPair((std.ei*)h)));
		std.dv* result = _Written;
		return result;
	}

	internal static unsafe std.dv* RestoreDiskBegin(std.dk* h, std.dv* _Written)
	{
		RestoreDiskIteratorConstruct(_Written, *RestoreDiskVectorMyFirst((std.ei*)h), (std._Container_base0*)edp(RestoreDiskVectorPair((std.ei*)h)));
		std.dv* result = _Written;
		return result;
	}

	/// <summary>
	/// Elements are 32 bytes; the count below shifts by 5 for the same size.
	/// </summary>
	internal static unsafe std.ee* StringAt(std.dj* h, ulong _Pos) => (std.ee*)((long)*StringVectorMyFirst((std.er*)h) + (long)(_Pos * 32UL));

	internal static unsafe ulong StringCount(std.dj* h) => (ulong)(*(long*)dus((std.er*)h) - *(long*)StringVectorFirstView((std.er*)h) >> 5);

	internal static unsafe void StringVectorDestruct(std.dj* h)
	{
		dwh(h);
	}

	/// <summary>
	/// Negation of dwi, so any work dwi does also runs here.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TaskDiskIteratorNotEqual(std.ef* h, std.ef* _Right)
	{
		bool result = !dwi(h, _Right);
		return result;
	}

	internal static unsafe TASK_DISK_INFO* TaskDiskIteratorDereference(std.dg* h) => ToTaskDiskPointer(dwj((std.ef*)h));

	internal static unsafe TASK_DISK_INFO* ToTaskDiskPointer(TASK_DISK_INFO* _Ptr) => _Ptr;

	internal static unsafe TASK_DISK_INFO* TaskDiskIteratorArrow(std.dg* h) => dwk((std.ef*)h);

	/// <summary>
	/// Elements are 7880 bytes, measured from the gxi slot, the same slot TaskDiskBegin starts
	/// from. _Pos 1 gives base + 7880.
	/// </summary>
	internal static unsafe TASK_DISK_INFO* TaskDiskAt(std.de* h, ulong _Pos) => (TASK_DISK_INFO*)(*(long*)gxi((std.ey*)h) + (long)(_Pos * 7880UL));

	/// <summary>
	/// Signed division by 7880 of the span from the dwn slot to the dwm slot.
	/// </summary>
	internal static unsafe ulong TaskDiskCount(std.de* h) => (ulong)((*(long*)dwm((std.ey*)h) - *(long*)dwn((std.ey*)h)) / 7880L);

	internal static unsafe std.dg* TaskDiskEnd(std.de* h, std.dg* _Written)
	{
		// End and begin differ only in the slot read: gxh here, gxi in TaskDiskBegin.
		dwl(_Written, *(long*)gxh((std.ey*)h), (std._Container_base0*)edq(dwo((std.ey*)h)));
		std.dg* result = _Written;
		return result;
	}

	internal static unsafe std.dg* TaskDiskBegin(std.de* h, std.dg* _Written)
	{
		dwl(_Written, *(long*)gxi((std.ey*)h), (std._Container_base0*)edq(dwo((std.ey*)h)));
		std.dg* result = _Written;
		return result;
	}

	/// <summary>
	/// Elements are 16 bytes; _Pos 4 gives first + 64.
	/// </summary>
	internal static unsafe BACKUP_POINT_PARAM* BackupPointAt(std.eg* h, ulong _Pos) => (BACKUP_POINT_PARAM*)(*(long*)gxm((std.fa*)h) + (long)(_Pos * 16UL));

	internal static unsafe ulong BackupPointCount(std.eg* h) => (ulong)(*(long*)dwq((std.fa*)h) - *(long*)dwr((std.fa*)h) >> 4);

	internal static unsafe void BackupPointMoveAssign(std.eg* h, std.eg* _Right)
	{
		// Moving a vector onto itself is skipped. Without this check, every transfer below would
		// run with the same storage on both sides.
		bool flag = (long)h != (long)edr(_Right);
		if (flag)
		{
			// The allocators go through eds and the whole containers through dwt. Then each of the
			// three pointer slots of _Right is paired with the matching slot of h through edt.
			eds(dws((std.fa*)h), dws((std.fa*)_Right));
			dwt((std.fa*)h, (std.fa*)_Right);
			edt(gxm((std.fa*)h), gxm((std.fa*)_Right));
			edt(gxl((std.fa*)h), gxl((std.fa*)_Right));
			edt(dwp((std.fa*)h), dwp((std.fa*)_Right));
		}
	}

	internal static unsafe void BackupPointPushBack(std.eg* h, BACKUP_POINT_PARAM* _Val)
	{
		BackupPointEmplaceBack(h, _Val);
	}

	internal static unsafe void BackupPointEmplaceBack(std.eg* h, BACKUP_POINT_PARAM* _Val)
	{
		// dwx decides between building in place and edx with the current end pointer.
		bool flag = dwx(h);
		if (flag)
		{
			BackupPointEmplaceBackWithUnusedCapacity(h, edu(_Val));
		}
		else
		{
			edx(h, *(long*)gxl((std.fa*)h), edu(_Val));
		}
	}

	internal static unsafe void BackupPointEmplaceBackWithUnusedCapacity(std.eg* h, BACKUP_POINT_PARAM* _Val)
	{
		edw(dws((std.fa*)h), edv(*(long*)gxl((std.fa*)h)), edu(_Val));
		dwv(h, *(long*)gxl((std.fa*)h), *(long*)gxl((std.fa*)h));
		BACKUP_POINT_PARAM** ptr = gxl((std.fa*)h);
		*(long*)ptr = *(long*)ptr + 16L;
	}

	internal static unsafe void BackupPointVectorDestruct(std.eg* h)
	{
		dww(h);
	}

	internal static unsafe std.eg* BackupPointVectorConstruct(std.eg* h)
	{
		dwu((std.fa*)h);
		return h;
	}

	/// <summary>
	/// Elements are 32 bytes, measured from the gxp slot.
	/// </summary>
	internal static unsafe std.dd* RestorePointAt(std.eh* h, ulong _Pos) => (std.dd*)(*(long*)gxp((std.fc*)h) + (long)(_Pos * 32UL));

	internal static unsafe ulong RestorePointCount(std.eh* h) => (ulong)(*(long*)dwy((std.fc*)h) - *(long*)dwz((std.fc*)h) >> 5);

	internal static unsafe void RestorePointPushBack(std.eh* h, std.dd* _Val)
	{
		RestorePointEmplaceBack(h, _Val);
	}

	/// <summary>
	/// dxe decides between building in place and eeb with the current end pointer.
	/// </summary>
	internal static unsafe void RestorePointEmplaceBack(std.eh* h, std.dd* _Val)
	{
		bool flag = dxe(h);
		if (flag)
		{
			RestorePointEmplaceBackWithUnusedCapacity(h, edy(_Val));
		}
		else
		{
			eeb(h, *(long*)gxo((std.fc*)h), edy(_Val));
		}
	}

	internal static unsafe void RestorePointEmplaceBackWithUnusedCapacity(std.eh* h, std.dd* _Val)
	{
		eea(dxa((std.fc*)h), edz(*(long*)gxo((std.fc*)h)), edy(_Val));
		dxc(h, *(long*)gxo((std.fc*)h), *(long*)gxo((std.fc*)h));
		std.dd** ptr = gxo((std.fc*)h);
		*(long*)ptr = *(long*)ptr + 32L;
	}

	internal static unsafe void RestorePointVectorDestruct(std.eh* h)
	{
		dxd(h);
	}

	internal static unsafe std.eh* RestorePointVectorConstruct(std.eh* h)
	{
		dxb((std.fc*)h);
		return h;
	}

	/// <summary>
	/// Elements are 16 bytes, measured from the gxs slot.
	/// </summary>
	internal static unsafe VixDiskLibBlock* BlockAt(std.dr* h, ulong _Pos) => (VixDiskLibBlock*)(*(long*)gxs((std.fe*)h) + (long)(_Pos * 16UL));

	internal static unsafe ulong BlockCount(std.dr* h) => (ulong)(*(long*)dxf((std.fe*)h) - *(long*)dxg((std.fe*)h) >> 4);

	internal static unsafe void BlockPushBack(std.dr* h, VixDiskLibBlock* _Val)
	{
		BlockEmplaceBack(h, _Val);
	}

	/// <summary>
	/// dxl decides between building in place and eef with the current end pointer.
	/// </summary>
	internal static unsafe void BlockEmplaceBack(std.dr* h, VixDiskLibBlock* _Val)
	{
		bool flag = dxl(h);
		if (flag)
		{
			BlockEmplaceBackWithUnusedCapacity(h, eec(_Val));
		}
		else
		{
			eef(h, *(long*)gxr((std.fe*)h), eec(_Val));
		}
	}

	internal static unsafe void BlockEmplaceBackWithUnusedCapacity(std.dr* h, VixDiskLibBlock* _Val)
	{
		eee(dxh((std.fe*)h), eed(*(long*)gxr((std.fe*)h)), eec(_Val));
		dxj(h, *(long*)gxr((std.fe*)h), *(long*)gxr((std.fe*)h));
		VixDiskLibBlock** ptr = gxr((std.fe*)h);
		*(long*)ptr = *(long*)ptr + 16L;
	}

	internal static unsafe void BlockVectorDestruct(std.dr* h)
	{
		dxk(h);
	}

	internal static unsafe std.dr* BlockVectorConstruct(std.dr* h)
	{
		dxi((std.fe*)h);
		return h;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringIsEmpty(std.ee* h)
	{
		// The string is empty exactly when eri returns 0.
		bool result = eri(h) == 0UL;
		return result;
	}

	internal static unsafe std.ee* StringAssign(std.ee* h, char* _Ptr) => dxp(h, _Ptr);

	internal static unsafe std.ee* StringAppend(std.ee* h, char* _Ptr) => ery(h, _Ptr);

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool RestoreDiskIteratorEqual(std.du* h, std.du* _Right)
	{
		// dxu runs before the comparison. Equality then depends only on the element pointers
		// stored in the two iterators.
		dxu(h, _Right);
		bool result;
		if (*(long*)h == *(long*)_Right)
		{
			result = true;
		}
		else
		{
			result = false;
		}
		return result;
	}

	/// <summary>
	/// The iterator keeps its element pointer in its first 8 bytes.
	/// </summary>
	internal static unsafe TASK_RESTORE_DISK_INFO* RestoreDiskIteratorPointer(std.du* h) => (TASK_RESTORE_DISK_INFO*)*(long*)h;

	/// <summary>
	/// Advances in place through dxv and returns the same iterator, as a prefix increment does.
	/// </summary>
	internal static unsafe std.dv* RestoreDiskIteratorIncrement(std.dv* h)
	{
		dxv((std.du*)h);
		std.dv* result = h;
		return result;
	}

	internal static unsafe std.dv* RestoreDiskIteratorConstruct(std.dv* h, TASK_RESTORE_DISK_INFO* _Parg, std._Container_base0* _Pvector)
	{
		dxw((std.du*)h, _Parg, _Pvector);
		return h;
	}

	/// <summary>
	/// The first-element pointer sits at the start of the pair, so the pair's address is read as
	/// that slot.
	/// </summary>
	internal static unsafe TASK_RESTORE_DISK_INFO** RestoreDiskVectorMyFirst(std.ei* h) => (TASK_RESTORE_DISK_INFO**)RestoreDiskVectorPair(h);

	internal static unsafe std.ej* RestoreDiskVectorPair(std.ei* h) => dxt((std.fk*)h);

	/// <summary>
	/// _Al is ignored and h is returned unchanged.
	/// </summary>
	internal static unsafe std.el* DiskInfoV2AllocatorCopyConstruct(std.el* h, std.el* _Al) => h;

	internal static unsafe _tag_VMBACKUP_DISK_INFO_V2*** DiskInfoV2VectorFirstView(std.em* h) => (_tag_VMBACKUP_DISK_INFO_V2***)dxz(h);

	internal static unsafe _tag_VMBACKUP_DISK_INFO_V2*** DiskInfoV2VectorMyFirst(std.em* h) => (_tag_VMBACKUP_DISK_INFO_V2***)gxx(h);

	internal static unsafe std.el* DiskInfoV2VectorAllocator(std.em* h) => dxx((std.fl*)h);

	internal static unsafe std.el* DiskInfoV2VectorAllocatorRef(std.em* h) => gxv((std.fl*)h);

	internal static unsafe std.em* DiskInfoV2VectorPairConstruct(std.em* h)
	{
		// The tag value is default-constructed and carries no data; it only selects which eel form
		// is used.
		std._Zero_then_variadic_args_t tag = default(std._Zero_then_variadic_args_t);
		eel((std.fl*)h, tag);
		return h;
	}

	internal static unsafe std.eo* DiskInfoAllocatorCopyConstruct(std.eo* h, std.eo* _Al) => h;

	internal static unsafe _tag_VMBACKUP_DISK_INFO*** DiskInfoVectorFirstView(std.ep* h) => (_tag_VMBACKUP_DISK_INFO***)dyd(h);

	internal static unsafe _tag_VMBACKUP_DISK_INFO*** DiskInfoVectorMyFirst(std.ep* h) => (_tag_VMBACKUP_DISK_INFO***)gya(h);

	internal static unsafe std.eo* DiskInfoVectorAllocator(std.ep* h) => dyb((std.fn*)h);

	internal static unsafe std.eo* DiskInfoVectorAllocatorRef(std.ep* h) => gxy((std.fn*)h);

	internal static unsafe std.ep* DiskInfoVectorPairConstruct(std.ep* h)
	{
		std._Zero_then_variadic_args_t tag = default(std._Zero_then_variadic_args_t);
		eem((std.fn*)h, tag);
		return h;
	}

	internal static unsafe TASK_BACKUP_DISK_INFO** BackupDiskVectorFirstView(std.eq* h) => (TASK_BACKUP_DISK_INFO**)dyg(h);

	internal static unsafe TASK_BACKUP_DISK_INFO** BackupDiskVectorMyFirst(std.eq* h) => (TASK_BACKUP_DISK_INFO**)gyc(h);

	internal static unsafe std.ee** StringVectorFirstView(std.er* h) => (std.ee**)dyk(h);

	internal static unsafe std.ee** StringVectorMyFirst(std.er* h) => (std.ee**)gyf(h);

	internal static unsafe _tag_VMBACKUP_ERROR_INFO** ErrorInfoVectorMyFirst(std.es* h) => (_tag_VMBACKUP_ERROR_INFO**)dyo(h);

	internal static unsafe void ErrorInfoVectorTidy(std.dh* h)
	{
		// dyq runs first. The remaining steps happen only when storage exists. They run dys over
		// the first-to-end-of-elements range and dyw on the block with dyt's size. All three slots
		// are then zeroed, so a second Tidy does nothing.
		dyq((std.es*)h);
		bool flag = *(long*)ErrorInfoVectorMyFirst((std.es*)h) != 0L;
		if (flag)
		{
			dys(h, *(long*)ErrorInfoVectorMyFirst((std.es*)h), *(long*)duu((std.es*)h));
			dyw(dyp((std.es*)h), *(long*)ErrorInfoVectorMyFirst((std.es*)h), dyt(h));
			*(long*)ErrorInfoVectorMyFirst((std.es*)h) = 0L;
			*(long*)duu((std.es*)h) = 0L;
			*(long*)dyn((std.es*)h) = 0L;
		}
	}

	/// <summary>
	/// The slots are zeroed before anything else, so a request for 0 returns false and leaves an
	/// empty vector. A request above dyu(h) goes to dyr before the allocation. On success, the
	/// end-of-elements slot equals first (no elements yet) and the capacity slot is first + n * 40,
	/// so n = 4 gives first + 160.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ErrorInfoVectorBuy(std.dh* h, ulong _Newcapacity)
	{
		*(long*)ErrorInfoVectorMyFirst((std.es*)h) = 0L;
		*(long*)duu((std.es*)h) = 0L;
		*(long*)dyn((std.es*)h) = 0L;
		bool result;
		if (_Newcapacity == 0UL)
		{
			result = false;
		}
		else
		{
			bool flag = _Newcapacity > dyu(h);
			if (flag)
			{
				dyr();
			}
			*ErrorInfoVectorMyFirst((std.es*)h) = dyv(dyp((std.es*)h), _Newcapacity);
			*(long*)duu((std.es*)h) = *(long*)ErrorInfoVectorMyFirst((std.es*)h);
			*(long*)dyn((std.es*)h) = *(long*)ErrorInfoVectorMyFirst((std.es*)h) + (long)_Newcapacity * 40L;
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Forwards to een with the vector's allocator.
	/// </summary>
	internal static unsafe _tag_VMBACKUP_ERROR_INFO* ErrorInfoValueConstructN(std.dh* h, _tag_VMBACKUP_ERROR_INFO* _Dest, ulong _Count) => een(_Dest, _Count, dyp((std.es*)h));

	internal static unsafe sbyte** CharVectorMyFirst(std.et* h) => (sbyte**)dyy(h);

	internal static unsafe void CharVectorTidy(std.dx* h)
	{
		// Same order as ErrorInfoVectorTidy: dza runs first, then, only when storage exists, the
		// range and the block are handled and all three slots are zeroed.
		dza((std.et*)h);
		bool flag = *(long*)CharVectorMyFirst((std.et*)h) != 0L;
		if (flag)
		{
			dzc(h, *(long*)CharVectorMyFirst((std.et*)h), *(long*)duz((std.et*)h));
			eti(dyz((std.et*)h), *(long*)CharVectorMyFirst((std.et*)h), dzd(h));
			*(long*)CharVectorMyFirst((std.et*)h) = 0L;
			*(long*)duz((std.et*)h) = 0L;
			*(long*)dyx((std.et*)h) = 0L;
		}
	}

	/// <summary>
	/// The same steps as ErrorInfoVectorBuy, but the limit comes from dze and the over-limit path
	/// is dzb. With 1-byte elements, n = 16 puts the capacity slot at first + 16.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool CharVectorBuy(std.dx* h, ulong _Newcapacity)
	{
		*(long*)CharVectorMyFirst((std.et*)h) = 0L;
		*(long*)duz((std.et*)h) = 0L;
		*(long*)dyx((std.et*)h) = 0L;
		bool result;
		if (_Newcapacity == 0UL)
		{
			result = false;
		}
		else
		{
			bool flag = _Newcapacity > dze(h);
			if (flag)
			{
				dzb();
			}
			*CharVectorMyFirst((std.et*)h) = ete(dyz((std.et*)h), _Newcapacity);
			*(long*)duz((std.et*)h) = *(long*)CharVectorMyFirst((std.et*)h);
			*(long*)dyx((std.et*)h) = *(long*)CharVectorMyFirst((std.et*)h) + (long)_Newcapacity;
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Forwards to eeo with the vector's allocator.
	/// </summary>
	internal static unsafe sbyte* CharValueConstructN(std.dx* h, sbyte* _Dest, ulong _Count) => eeo(_Dest, _Count, dyz((std.et*)h));

	internal static unsafe std.dz* TaskResetEmpty(std.dz* h)
	{
		dzg(h, 0L);
		return h;
	}

	/// <summary>
	/// The iterator keeps its task pointer in its first 8 bytes.
	/// </summary>
	internal static unsafe std.db* TaskIteratorPointer(std.bw* h) => (std.db*)*(long*)h;

	internal static unsafe std.eb* TaskIteratorConstruct(std.eb* h, std.db* _Parg, std._Container_base0* _Pvector)
	{
		dzn((std.bw*)h, _Parg, _Pvector);
		return h;
	}

	internal static unsafe std.db** TaskVectorFirstView(std.eu* h) => (std.db**)gxd(h);

	internal static unsafe std.db** TaskVectorMyFirst(std.eu* h) => (std.db**)TaskVectorPair(h);

	internal static unsafe std.ev* TaskVectorPair(std.eu* h) => dzl((std.fx*)h);

	/// <summary>
	/// Returns the allocator used by TaskEmplaceBackWithUnusedCapacity and TaskVectorTidy.
	/// </summary>
	internal static unsafe std.ew* TaskVectorAllocator(std.eu* h) => dzm((std.fx*)h);

	internal static unsafe std.eu* TaskVectorPairConstruct(std.eu* h)
	{
		std._Zero_then_variadic_args_t tag = default(std._Zero_then_variadic_args_t);
		eep((std.fx*)h, tag);
		return h;
	}

	internal static unsafe void TaskVectorOrphanRange(std.ec* h, std.db* A_0, std.db* A_1)
	{
	}

	internal static unsafe void TaskVectorTidy(std.ec* h)
	{
		// The order matches the other Tidy methods: dzp runs first, then the range and the block
		// are handled and the three slots are zeroed.
		dzp((std.eu*)h);
		bool flag = *(long*)TaskVectorMyFirst((std.eu*)h) != 0L;
		if (flag)
		{
			dzq(h, *(long*)TaskVectorMyFirst((std.eu*)h), *(long*)gxb((std.eu*)h));
			dzs(TaskVectorAllocator((std.eu*)h), *(long*)TaskVectorMyFirst((std.eu*)h), dzr(h));
			*(long*)TaskVectorMyFirst((std.eu*)h) = 0L;
			*(long*)gxb((std.eu*)h) = 0L;
			*(long*)gyq((std.eu*)h) = 0L;
		}
	}

	/// <summary>
	/// True when the dzo slot differs from the dvk slot, which TaskCount treats as the end of the
	/// elements. Equal slots mean the vector is full and TaskEmplaceBack takes the eda path.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TaskVectorHasUnusedCapacity(std.ec* h) => *(long*)dzo((std.eu*)h) != *(long*)dvk((std.eu*)h);

	internal static unsafe void TaskAssign(std.db* h, std.db* _Right)
	{
		dzj((std.dz*)h, (std.dz*)_Right);
	}

	internal static unsafe VMWARE_CLONE_PERCENT** ClonePercentVectorFirstView(std.ex* h) => (VMWARE_CLONE_PERCENT**)dzu(h);

	internal static unsafe VMWARE_CLONE_PERCENT** ClonePercentVectorMyFirst(std.ex* h) => (VMWARE_CLONE_PERCENT**)gys(h);

	internal static unsafe std.ex* ClonePercentVectorPairConstruct(std.ex* h)
	{
		std._Zero_then_variadic_args_t tag = default(std._Zero_then_variadic_args_t);
		eeq((std.gm*)h, tag);
		return h;
	}

	internal static unsafe void ClonePercentVectorTidy(std.ed* h)
	{
		// dzw runs first. Then, only if storage exists, the range from the first pointer to gxf
		// and the block are handled and all three slots are zeroed.
		dzw((std.ex*)h);
		bool flag = *(long*)ClonePercentVectorMyFirst((std.ex*)h) != 0L;
		if (flag)
		{
			dzx(h, *(long*)ClonePercentVectorMyFirst((std.ex*)h), *(long*)gxf((std.ex*)h));
			dzz(dzv((std.ex*)h), *(long*)ClonePercentVectorMyFirst((std.ex*)h), dzy(h));
			*(long*)ClonePercentVectorMyFirst((std.ex*)h) = 0L;
			*(long*)gxf((std.ex*)h) = 0L;
			*(long*)dzt((std.ex*)h) = 0L;
		}
	}

	internal static unsafe VMWARE_CLONE_PERCENT* ClonePercentValueConstructN(std.ed* h, VMWARE_CLONE_PERCENT* _Dest, ulong _Count) => eer(_Dest, _Count, dzv((std.ex*)h));

	/// <summary>
	/// The body is empty, so calls to it have no effect.
	/// </summary>
	internal static unsafe void DiskInfoV2VectorOrphanRange(std.dn* h, _tag_VMBACKUP_DISK_INFO_V2** A_0, _tag_VMBACKUP_DISK_INFO_V2** A_1)
	{
	}

	internal static unsafe void DiskInfoV2VectorTidy(std.dn* h)
	{
		// Same shape as the other Tidy methods. The allocator comes from
		// DiskInfoV2VectorAllocatorRef, as on the emplace path.
		dya((std.em*)h);
		bool flag = *(long*)DiskInfoV2VectorMyFirst((std.em*)h) != 0L;
		if (flag)
		{
			eab(h, *(long*)DiskInfoV2VectorMyFirst((std.em*)h), *(long*)gwp((std.em*)h));
			eaf(DiskInfoV2VectorAllocatorRef((std.em*)h), *(long*)DiskInfoV2VectorMyFirst((std.em*)h), eac(h));
			*(long*)DiskInfoV2VectorMyFirst((std.em*)h) = 0L;
			*(long*)gwp((std.em*)h) = 0L;
			*(long*)gxw((std.em*)h) = 0L;
		}
	}
}
