#!/usr/bin/env bash
# Starts the test servers on 127.0.0.1: sshd (SFTP and SCP) on 10022 and vsftpd on 10021, both
# for the user fimtest; its key (pass phrase Key-Phrase1) is /tmp/remotefile-servers/client_key.
# Safe to run twice: servers it started before are stopped first. Ports, user and secrets stand
# again in tests/Servers.cs.
set -e
dir=/tmp/remotefile-servers
mkdir -p $dir /run/sshd /var/run/vsftpd/empty
id fimtest >/dev/null 2>&1 || useradd -m -s /bin/bash fimtest
echo 'fimtest:Fim-Pass1' | chpasswd
[ -f $dir/host_key ] || ssh-keygen -q -t ed25519 -N '' -f $dir/host_key
[ -f $dir/client_key ] || ssh-keygen -q -t ed25519 -N 'Key-Phrase1' -f $dir/client_key
cp $dir/client_key.pub $dir/authorized_keys

cat > $dir/sshd_config <<END
ListenAddress 127.0.0.1
Port 10022
HostKey $dir/host_key
PidFile $dir/sshd.pid
AuthorizedKeysFile $dir/authorized_keys
StrictModes no
UsePAM no
PasswordAuthentication yes
Subsystem sftp internal-sftp
END
cat > $dir/vsftpd.conf <<END
listen=YES
listen_address=127.0.0.1
listen_port=10021
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
pasv_min_port=10030
pasv_max_port=10039
seccomp_sandbox=NO
END

[ -f $dir/sshd.pid ] && kill "$(cat $dir/sshd.pid)" 2>/dev/null && sleep 1
pkill -f "vsftpd $dir/vsftpd.conf" && sleep 1
/usr/sbin/sshd -f $dir/sshd_config
/usr/sbin/vsftpd $dir/vsftpd.conf
