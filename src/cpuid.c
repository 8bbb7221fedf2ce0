/* CPUID for Ixledor.Library.Cpu.CpuID: fills EAX, EBX, ECX and EDX of a leaf and returns 4; 0 where the processor has none. */
#if defined(__i386__) || defined(__x86_64__)
#include <cpuid.h>
int cpuid(int leaf, int *regs)
{
	__cpuid_count(leaf, 0, regs[0], regs[1], regs[2], regs[3]);
	return 4;
}
#else
int cpuid(int leaf, int *regs)
{
	return 0;
}
#endif
