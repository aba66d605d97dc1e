// HOME, XDG_CONFIG_HOME e TMPDIR valem para o processo todo, e vários testes os trocam:
// as coleções rodam uma de cada vez.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
