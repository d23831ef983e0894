// Stand-in for the PC-Vault server (not the real service): the protocol of DESIGN.md,
// with accounts, vaults, PCs, shares and objects kept in memory. Recovery codes are
// printed on the console instead of being e-mailed.
// dotnet run --project stubs/PcVault -- --urls http://127.0.0.1:5080
PcVault.ServeurPcVault.Creer(args, new PcVault.EtatServeur()).Run();
