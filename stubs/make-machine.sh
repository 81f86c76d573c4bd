#!/usr/bin/env bash
# Makes a sample source machine for the Windows-host stand-in: disk images, machine.txt and the
# HKLM\SYSTEM\MountedDevices values in Mono's registry.
#   make-machine.sh DIR mbr|gpt|dynamic [DISK_MIB [FILL_MIB]]
# mbr: disk 0 is MBR with an active "System Reserved" NTFS partition, C: (FILL_MIB of data more)
#      and a logical E: in an extended partition; disk 1 is GPT with MSR and one NTFS partition (D:).
# gpt: disk 0 is GPT with EFI (FAT32), MSR, C:, F:, G: and an unformatted partition; disk 1 is MBR
#      with one NTFS partition (D:).
# dynamic: disk 0 is MBR with C: and an LDM partition.
set -euo pipefail
export PATH="$PATH:/usr/sbin:/sbin"
dir=$1; style=$2; mib=${3:-96}; fill=${4:-0}
rm -rf "$dir"; mkdir -p "$dir"
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
echo "seed $RANDOM" > "$work/a.txt"; seq 1 20000 > "$work/b.txt"
head -c "${fill}M" /dev/zero | tr '\0' x > "$work/c.bin"

# ntfs IMAGE START_SECTOR SECTORS [FILE]: formats the partition and copies the files into it.
ntfs() {
  truncate -s $(( $3 * 512 )) "$work/p"
  mkntfs -q -F -Q -p "$2" -H 255 -S 63 "$work/p" >/dev/null 2>&1
  ntfscp -q "$work/p" "$work/a.txt" a.txt; ntfscp -q "$work/p" "$work/b.txt" b.txt
  [ -z "${4:-}" ] || ntfscp -q "$work/p" "$4" "${4##*/}"
  dd if="$work/p" of="$1" bs=512 seek="$2" conv=notrunc,sparse status=none; rm -f "$work/p"
}
# layout IMAGE: prints "start size type" of each partition, in partition-number order.
layout() { sfdisk -d "$1" | sed -n 's/.*start= *\([0-9]*\), size= *\([0-9]*\), type=\([^,]*\).*/\1 \2 \3/p'; }

d0=$dir/disk0.img d1=$dir/disk1.img data=EBD0A0A2-B9E5-4433-87C0-68B6B7C2E599
truncate -s ${mib}M "$d0" "$d1"
case $style in
mbr)
  printf 'label: dos\nlabel-id: 0x1234abcd\nstart=2048, size=16M, type=7, bootable\nsize=%dM, type=7\ntype=f\nsize=24M, type=7\n' $((mib - 56)) | sfdisk -q "$d0"
  printf 'label: gpt\nsize=16M, type=E3C9E316-0B5C-4DB8-817D-F92DF00215AE\ntype=%s\n' $data | sfdisk -q "$d1"
  layout "$d0" | sed -n '1p;4p' | while read -r s n t; do ntfs "$d0" "$s" "$n"; done
  read -r s n t < <(layout "$d0" | sed -n 2p); ntfs "$d0" "$s" "$n" "$work/c.bin"
  layout "$d1" | sed -n 2p | while read -r s n t; do ntfs "$d1" "$s" "$n"; done
  printf 'C: 0 2\nE: 0 5\nD: 1 2\n' > "$dir/machine.txt";;
gpt)
  printf 'label: gpt\nsize=34M, type=C12A7328-F81F-11D2-BA4B-00A0C93EC93B\nsize=8M, type=E3C9E316-0B5C-4DB8-817D-F92DF00215AE\nsize=20M, type=%s\nsize=8M, type=%s\nsize=8M, type=%s\ntype=%s\n' $data $data $data $data | sfdisk -q "$d0"
  printf 'label: dos\nlabel-id: 0x5678ef01\nstart=2048, type=7\n' | sfdisk -q "$d1"
  read -r s n t < <(layout "$d0" | sed -n 1p)
  truncate -s $(( n * 512 )) "$work/p"; mkfs.fat -F 32 -s 1 "$work/p" >/dev/null 2>&1
  dd if="$work/p" of="$d0" bs=512 seek="$s" conv=notrunc,sparse status=none; rm -f "$work/p"
  layout "$d0" | sed -n 3,5p | while read -r s n t; do ntfs "$d0" "$s" "$n"; done
  layout "$d1" | sed -n 1p | while read -r s n t; do ntfs "$d1" "$s" "$n"; done
  printf 'C: 0 3\nF: 0 4\nG: 0 5\nD: 1 1\n' > "$dir/machine.txt";;
dynamic)
  rm -f "$d1"
  printf 'label: dos\nstart=2048, size=40M, type=7, bootable\ntype=42\n' | sfdisk -q "$d0"
  layout "$d0" | sed -n 1p | while read -r s n t; do ntfs "$d0" "$s" "$n"; done
  printf 'C: 0 1\n' > "$dir/machine.txt";;
esac
printf 'windows C:\ncaption Microsoft Windows Server 2019 Datacenter\n' >> "$dir/machine.txt"

# MountedDevices: MBR volumes as disk signature + offset (12 bytes), GPT ones as "DMIO:ID:" + the
# partition GUID (24 bytes).
values=""
while read -r letter disk part; do
  img=$dir/disk$disk.img
  if [ "$(sfdisk -d "$img" | sed -n 's/^label: //p')" = gpt ]; then
    guid=$(sfdisk --part-uuid "$img" "$part")
    values="$values Set(@\"\\DosDevices\\$letter\", System.Text.Encoding.ASCII.GetBytes(\"DMIO:ID:\").Concat(new Guid(\"$guid\").ToByteArray()));"
  else
    sig=$(od -An -tu4 -j440 -N4 "$img" | tr -d ' ')
    start=$(sfdisk -d "$img" | sed -n "s|^$img$part : start= *\([0-9]*\).*|\1|p")
    values="$values Set(@\"\\DosDevices\\$letter\", BitConverter.GetBytes((uint)$sig).Concat(BitConverter.GetBytes(${start}L * 512)));"
  fi
done < <(grep '^[A-Z]: ' "$dir/machine.txt")
csharp 2>/dev/null <<CS
var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\MountedDevices");
foreach (var name in key.GetValueNames()) key.DeleteValue(name);
Action<string, IEnumerable<byte>> Set = (name, value) => key.SetValue(name, value.ToArray(), Microsoft.Win32.RegistryValueKind.Binary);
$values
key.Close();
CS
