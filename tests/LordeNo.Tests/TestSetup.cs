using Xunit;

// The emulator and the assembler are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
